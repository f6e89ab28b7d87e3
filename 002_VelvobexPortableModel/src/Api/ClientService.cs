/*
 * Sends JSON POST requests to the server's service endpoint, decodes the JSON replies, and holds
 * the login session those requests use. The path comes from the request type's RouteAttribute. The
 * host comes from provisioning info, an environment override or a built-in default, unless a
 * wrapped request names its own base URL. Each request carries the session id, the device
 * identifier, an optional user id and a one-time token derived from the device identifier.
 * Authenticate stores the returned session id in a static field, so every instance sends it on
 * later calls until ResetSession clears it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using Velvobex.Portable.Helpers;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Models;
using Velvobex.Portable.Services;
using Newtonsoft.Json;

namespace Velvobex.Portable.Model.Api
{
    public class ClientService
    {
        private string baseUrl;
        /// <summary>
        /// Static, so one login is shared by every ClientService instance, and calling ResetSession
        /// on any instance logs all of them out.
        /// </summary>
        private static string sessionId;
        private Guid deviceIdentifier;
        private Guid? userId;
        private HttpClient client;
        CookieContainer _cookies = new CookieContainer();

        /// <summary>
        /// The device identifier and user id are read once here, so a user who logs in after
        /// construction is not sent as userId by this instance.
        /// </summary>
        public ClientService()
        {
            client = new HttpClient(new HttpClientHandler() { CookieContainer = _cookies });
            client.Timeout = new TimeSpan(0, 5, 0);

            var deviceService = Bootstrapper.Resolve<IDeviceService>();
            var securityService = Bootstrapper.Resolve<ISecurityService>();

            deviceIdentifier = deviceService.GetDeviceInfo().Identifier;
            userId = securityService.CurrentUser?.UserId;
        }

        public void ResetSession()
        {
            sessionId = null;
        }

        /// <summary>
        /// Computed on first use and cached per instance, so a later change in provisioning is not
        /// picked up by this instance; for example, a provisioned host H gives H/svc.
        /// </summary>
        private string BaseUrl
        {
            get
            {
                if (baseUrl == null)
                {
                    var provisioningService = Bootstrapper.Resolve<IProvisioningService>();
                    if (provisioningService.IsProvisioned())
                    {
                        baseUrl = provisioningService.GetProvisioningInfo().GetHostUrl() + "/svc";
                    }
                    else
                    {
                        baseUrl = (EnvironmentUrlHelper.ServerUrl ?? "https://customer.velvobex.example") + "/svc";
                    }
                }
                return baseUrl;
            }
        }

        /// <summary>
        /// Returns false only when the server answers 401; any other failure, such as another
        /// non-success status or a network error, propagates to the caller.
        /// </summary>
        public async Task<bool> Authenticate(string username, string password)
        {
            try
            {
                sessionId = (await PostAsync<CredentialsAuthenticateResponse>(new CredentialsAuthenticateRequest
                {
                    UserName = username,
                    Password = password,
                    State = deviceIdentifier.ToString()
                })).SessionId;
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        public async Task<TR> PostAsync<TR>(IReturn<TR> request)
        {
            var baseUrlToUse = BaseUrl;
            var requestProperty = request.GetType().GetProperty("Request");
            // A request wrapping an environment-aware request that has a base URL is sent there
            // instead.
            var environmentAwareRequest = requestProperty?.GetValue(request) as IEnvironmentAwareRequest;
            if (environmentAwareRequest?.BaseUrl != null)
            {
                baseUrlToUse = environmentAwareRequest.BaseUrl;
            }
            
            // First throws InvalidOperationException when the request type has no RouteAttribute,
            // inherited ones included; the path is appended as is, so a base of .../svc plus
            // /auth/credentials gives .../svc/auth/credentials.
            var routeAttribute = request.GetType().GetCustomAttributes(typeof(RouteAttribute), true).OfType<RouteAttribute>().First();
            using (var requestMsg = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUrlToUse + routeAttribute.Path)))
            using (var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"))
            {
                requestMsg.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                
                if (sessionId != null)
                    requestMsg.Headers.Add("X-ss-id", sessionId);
                
                requestMsg.Headers.Add("deviceIdentifier", deviceIdentifier.ToString());
                
                if (userId.HasValue)
                    requestMsg.Headers.Add("userId", userId.Value.ToString());

                // A new token is computed for every request and is set on the content headers
                // rather than the request headers.
                content.Headers.Add("token", new TimeOneTimePassword().GetPassword(deviceIdentifier));

                requestMsg.Content = content;

                using (var response = await client.SendAsync(requestMsg))
                {
                    // A 401 is turned into UnauthorizedAccessException before
                    // EnsureSuccessStatusCode runs, so Authenticate can tell a rejected login from
                    // other HTTP errors.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        throw new UnauthorizedAccessException();

                    response.EnsureSuccessStatusCode();

                    ExtractCookiesAndAddToContainer(response);
                    var result = await response.Content.ReadAsStringAsync();
                    // For an interface result type, an implementation registered in the container
                    // is resolved only to learn its concrete type, and the JSON is deserialized
                    // into that type.
                    if (typeof(TR).IsInterface)
                    {
                        var instance = Bootstrapper.Container.Resolve<TR>();
                        return (TR)JsonConvert.DeserializeObject(result, instance.GetType());
                    }
                    return JsonConvert.DeserializeObject<TR>(result);
                }
            }
        }

        /// <summary>
        /// Uses the same send path as the generic overload, but adds no Accept header and does not
        /// read the reply body.
        /// </summary>
        public async Task PostAsync(IReturnVoid request)
        {
            var baseUrlToUse = BaseUrl;
            var requestProperty = request.GetType().GetProperty("Request");
            var environmentAwareRequest = requestProperty?.GetValue(request) as IEnvironmentAwareRequest;
            if (environmentAwareRequest?.BaseUrl != null)
            {
                baseUrlToUse = environmentAwareRequest.BaseUrl;
            }

            var routeAttribute = request.GetType().GetCustomAttributes(typeof(RouteAttribute), true).OfType<RouteAttribute>().First();
            using (var requestMsg = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUrlToUse + routeAttribute.Path)))
            using (var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"))
            {
                if (sessionId != null)
                    requestMsg.Headers.Add("X-ss-id", sessionId);
                
                requestMsg.Headers.Add("deviceIdentifier", deviceIdentifier.ToString());

                if (userId.HasValue)
                    requestMsg.Headers.Add("userId", userId.Value.ToString());

                content.Headers.Add("token", new TimeOneTimePassword().GetPassword(deviceIdentifier));

                requestMsg.Content = content;

                using (var response = await client.SendAsync(requestMsg))
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        throw new UnauthorizedAccessException();

                    response.EnsureSuccessStatusCode();

                    ExtractCookiesAndAddToContainer(response);

                    return;
                }
            }

        }

        private void ExtractCookiesAndAddToContainer(HttpResponseMessage response)
        {
        }
    }
}
