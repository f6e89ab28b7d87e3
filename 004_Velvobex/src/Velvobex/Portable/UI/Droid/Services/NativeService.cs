/*
 * Provides native Android services: OpenID Connect login and logout through IdentityModel's
 * OidcClient, and opening documents in other apps through a FileProvider. The OIDC token is stored
 * as JSON in the "OidcToken" setting and shared by AuthenticateOidc and LogOutOidc.
 * AuthenticateOidc tries, in order, an optional logout, a token refresh, a user-info lookup and
 * finally an interactive login, then picks the user id from the resulting claims.
 * WebAuthenticatorBrowser runs the browser step through Xamarin.Essentials WebAuthenticator and
 * rebuilds the redirect URL that OidcClient expects.
 */
using AndroidX.Core.Content;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Webkit;
using Java.IO;
using Velvobex.Portable.UI.Droid.Notifications;
using Velvobex.Portable.UI.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;
using Xamarin.Forms;
using Velvobex.Portable.UI.Droid.Extensions;
using Newtonsoft.Json;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Model.Security;
using System.Linq;
using Xamarin.Essentials;
using System.Net.Http;
using Org.Apache.Http.Conn;
using Android.Runtime;
using Android.Security.Keystore;

namespace Velvobex.Portable.UI.Droid.Services
{
    public class NativeService : INativeService
    {
        private readonly IPageService pageService;
        private readonly ISettingRepository settingRepository;
        public NativeService(ISettingRepository settingRepository, IPageService pageService)
        {
            this.pageService = pageService;
            this.settingRepository = settingRepository;
        }

        /// <summary>
        /// Returns the value of the chosen claim and stores it as the token's Identity. Returns
        /// null when no claims could be obtained or none of them has the chosen type.
        /// </summary>
        public async Task<string> AuthenticateOidc(string authority, string clientId, string secret, string userIdClaim)
        {
            // These options are built the same way in LogOutOidc, so changes must be made in both
            // places.
            OidcClientOptions options = new OidcClientOptions
            {
                Authority = authority,
                ClientId = clientId,
                Scope = "openid profile email",
                RedirectUri = WebAuthenticatorBrowser.RedirectUri,
                PostLogoutRedirectUri = WebAuthenticatorBrowser.RedirectUri,
                Browser = new WebAuthenticatorBrowser(),
                ClientSecret = secret
            };
            // Endpoints and the issuer name in the discovery document are not validated against
            // the authority.
            options.Policy.Discovery.ValidateEndpoints = false;
            options.Policy.Discovery.ValidateIssuerName = false;
            string loginTokenJson = settingRepository.GetSetting("OidcToken");
            // A missing or blank setting means no stored login.
            var oidcLogin = !string.IsNullOrWhiteSpace(loginTokenJson) ? JsonConvert.DeserializeObject <OidcToken>(loginTokenJson) : null;

            OidcClient oidcClient = new OidcClient(options);

            if (oidcLogin is object)
            {
                if (await pageService.ShowMessageAsync("Do you want to log out your existing SSO credentials?", "Log Out", Portable.Services.MessageBoxButton.YesNo))
                {
                    // The stored token is cleared before the browser logout, so it is gone even if
                    // the logout throws.
                    settingRepository.SetSetting("OidcToken", null);
                    await oidcClient.LogoutAsync(new LogoutRequest()
                    {
                        BrowserDisplayMode = DisplayMode.Visible,
                        IdTokenHint = oidcLogin.IdentityToken,
                        State = WebAuthenticatorBrowser.RedirectUri
                    });
                    oidcLogin = null;
                }
            }
            if (oidcLogin is object)
            {
                // A successful refresh replaces the refresh token, the access token and the
                // expiry, and saves them. The identity token and Identity keep their old values. A
                // failed refresh drops the stored login, so an interactive login follows.
                var refreshResult = await oidcClient.RefreshTokenAsync(oidcLogin.RefreshToken);
                if (!refreshResult.IsError)
                {
                    oidcLogin.RefreshToken = refreshResult.RefreshToken;
                    oidcLogin.AccessToken = refreshResult.AccessToken;
                    oidcLogin.AccessTokenExpiration = refreshResult.AccessTokenExpiration;
                    settingRepository.SetSetting("OidcToken", JsonConvert.SerializeObject(oidcLogin));
                }
                else
                {
                    oidcLogin = null;
                }
            }
            IEnumerable<System.Security.Claims.Claim> claims = null;
            if(oidcLogin is object)
            {
                // A user-info error leaves claims null, which also leads to an interactive login.
                var userInfo = await oidcClient.GetUserInfoAsync(oidcLogin.AccessToken);
                if(userInfo is object && !userInfo.IsError)
                {
                    claims = userInfo.Claims;
                }
            }
            if(claims is null)
            {
                try
                {
                    var result = await oidcClient.LoginAsync();
                    // Retries the login once when the error text names a TaskCanceledException.
                    // WebAuthenticatorBrowser turns every exception into such error text.
                    if (result is object && result.IsError && result.Error is object && result.Error.Contains("TaskCanceledException"))
                    {
                        result = await oidcClient.LoginAsync();
                    }
                    // Only a successful login replaces and saves the token. Any other result
                    // leaves claims null, and the method returns null.
                    if (result is object && !result.IsError)
                    {
                        claims = result.User.Claims;
                        oidcLogin = new OidcToken
                        {
                            AccessToken = result.AccessToken,
                            IdentityToken = result.IdentityToken,
                            RefreshToken = result.RefreshToken,
                            AccessTokenExpiration = result.AccessTokenExpiration
                        };
                        settingRepository.SetSetting("OidcToken", JsonConvert.SerializeObject(oidcLogin));
                    }
                }
                catch (Exception ex)
                {
                    Velvobex.Portable.Logging.Logger.GetLogger(GetType()).Error(ex, "Failed to login with OIDC client");
                    // The exception is logged and then rethrown, so callers see exceptions raised
                    // by the client itself, while error results come back as null.
                    throw;
                }
            }
            if (claims is null)
            {
                return null;
            }
            string claim = userIdClaim;
            if (string.IsNullOrWhiteSpace(claim))
            {
                // With no claim type given, the email claim is used. The email claim is among the
                // requested scopes.
                claim = "email";
            }
            // The first claim whose type matches exactly is used.
            var userClaim = claims.Where(c => c.Type == claim).FirstOrDefault();
            if(userClaim is object)
            {
                // oidcLogin is not null here, because claims are only set together with a
                // refreshed or new token.
                oidcLogin.Identity = userClaim.Value;
                settingRepository.SetSetting("OidcToken", JsonConvert.SerializeObject(oidcLogin));
                return oidcLogin.Identity;
            }
            return null;
        }
        public async Task LogOutOidc(string authority, string clientId, string secret)
        {
            OidcClientOptions options = new OidcClientOptions();
            options.Authority = authority;
            options.ClientId = clientId;
            options.Scope = "openid profile email";
            options.RedirectUri = WebAuthenticatorBrowser.RedirectUri;
            options.PostLogoutRedirectUri = WebAuthenticatorBrowser.RedirectUri;
            options.Browser = new WebAuthenticatorBrowser();
            options.ClientSecret = secret;
            options.Policy.Discovery.ValidateEndpoints = false;
            options.Policy.Discovery.ValidateIssuerName = false;

            string loginTokenJson = settingRepository.GetSetting("OidcToken");
            var oidcLogin = !string.IsNullOrWhiteSpace(loginTokenJson) ? JsonConvert.DeserializeObject<OidcToken>(loginTokenJson) : null;

            OidcClient oidcClient = new OidcClient(options);
            // With no stored token, nothing happens and no browser is opened.
            if(oidcLogin is object)
            {
                settingRepository.SetSetting("OidcToken", null);
                await oidcClient.LogoutAsync(new LogoutRequest()
                {
                    BrowserDisplayMode = DisplayMode.Visible,
                    IdTokenHint = oidcLogin.IdentityToken,
                    State = WebAuthenticatorBrowser.RedirectUri
                });
            }
        }
        public void OpenDocument(string originalPath, string path, string extension, Stream stream)
        {
            Context context = Android.App.Application.Context;
            // Add the original filename to the URL so the 3rd party app sees it, with the real file path in the query
            string newPath = (new Java.IO.File(path)).Parent + "/" + originalPath.Substring(originalPath.LastIndexOf(@"\") + 1);
            // Both URIs use the package's ".documentprovider" authority. The displayed file name
            // is the last backslash-separated part of originalPath, so "C:\docs\report.pdf" gives
            // "report.pdf", and a path without a backslash is used whole.
            Android.Net.Uri contentUri = FileProvider.GetUriForFile(context, context.PackageName + ".documentprovider", new Java.IO.File(newPath))
                .BuildUpon().AppendQueryParameter("path", FileProvider.GetUriForFile(context, context.PackageName + ".documentprovider", new Java.IO.File(path)).ToString()).Build();

            Intent openFile = new Intent(Intent.ActionView);
            openFile.SetDataAndType(contentUri, MimeTypeMap.Singleton.GetMimeTypeFromExtension(extension?.Substring(1)) ?? "*/*");
            // NewTask is needed because the activity is started from the application context and
            // not from an activity.
            openFile.SetFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask | ActivityFlags.NewDocument);

            // Every app that can handle the intent is given explicit read access to the URI, in
            // addition to the grant flag on the intent.
            var resInfoList = context.PackageManager.QueryIntentActivities(openFile, Android.Content.PM.PackageInfoFlags.MatchDefaultOnly);
            foreach (var resInfo in resInfoList)
            {
                var packageName = resInfo.ActivityInfo.PackageName;
                context.GrantUriPermission(packageName, contentUri, ActivityFlags.GrantReadUriPermission);
            }
            context.StartActivity(openFile);
        }
    }

    class WebAuthenticatorBrowser : IBrowser
    {
        /// <summary>
        /// Computed once when the type is first used. The app's package name is the scheme, and the
        /// host is the DataHost of the first IntentFilter attribute on
        /// WebAuthenticationCallbackActivity. Without such an attribute this throws during type
        /// initialization.
        /// </summary>
        public static string RedirectUri = $"{Xamarin.Essentials.AppInfo.PackageName}://{((IntentFilterAttribute)typeof(WebAuthenticationCallbackActivity).GetCustomAttributes(typeof(IntentFilterAttribute), true).OfType<IntentFilterAttribute>().FirstOrDefault()).DataHost}";

        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, System.Threading.CancellationToken cancellationToken = default)
        {
            try
            {
                var authResult = await WebAuthenticator.AuthenticateAsync(new Uri(options.StartUrl), new Uri(options.EndUrl));
                var authResponse = ToRawIdentityUrl(options.EndUrl, authResult);

                return new BrowserResult
                {
                    Response = authResponse,
                };
            }
            catch (Exception ex)
            {
                // Every failure, including the user cancelling, is reported as UnknownError with
                // the full exception text. AuthenticateOidc searches that text for a cancellation.
                return new BrowserResult()
                {
                    ResultType = BrowserResultType.UnknownError,
                    Error = ex.ToString()
                };
            }
        }

        public string ToRawIdentityUrl(string redirectUrl, WebAuthenticatorResult result)
        {
            IEnumerable<string> values = result.Properties.Select(pair => pair.Key + "=" + pair.Value);
            var parameters = string.Join("&", values);
            var url = redirectUrl + "#" + parameters;
            return url;
        }
    }
}
