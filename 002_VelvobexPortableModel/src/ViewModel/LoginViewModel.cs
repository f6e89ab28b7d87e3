/*
 * Runs the login screen. On navigation it tries to log in a remembered user or a freshly signed-up
 * user without input, and it serves the sign-in, forgotten-password, sign-up and register
 * commands. Authenticate works through the server API when the device is provisioned and falls
 * back to SecurityService checks if the server call throws; otherwise it authenticates as a new
 * device and stores the returned provision key. Authorise turns that result into a page redirect
 * or null, showing messages along the way, and FinaliseLogon then persists the user. The security
 * configuration is fetched from the server and cached as JSON in settings, and single sign-on is
 * only attempted when it enables OIDC and both user name and password are blank.
 */
using Autofac;
using Autofac.Core;
using Velvobex.Portable.Commands;
using Velvobex.Portable.Hardware;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Model.Api;
using Velvobex.Portable.Models;
using Velvobex.Portable.Models.Security;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Security;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.UI;
using Velvobex.Portable.Views;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;
using MessageBoxButton = Velvobex.Portable.UI.MessageBoxButton;

namespace Velvobex.Portable.Model.ViewModel
{
    public class LoginViewModel : BaseViewModel
    {
        private readonly IPageService _pageService;
        private readonly INotificationService _notificationService;
        private string _userName;
        private string _code;
        private bool _rememberMe;
        private bool _oidcEnabled;
        private bool _forceOidcLogin;
        private bool _codeRequired;
        private readonly IClientCustomerRepository _customerRepository;
        private readonly INativeService _nativeService;
        private readonly IMobileBillingService _mobileBillingService;
        /// <summary>
        /// Stays null until LoadSecurityConfiguration gets it from the server or the settings
        /// cache; SignInLabel, GetNextPage, AuthenticateCommand and Authorise all treat null as
        /// OIDC disabled and not forced.
        /// </summary>
        private ISecurityConfiguration _securityConfiguration;

        /// <summary>
        /// Counts forgotten-password taps made with a blank user name; taps one to four show a
        /// message and the fifth resets it to 0 and opens the Provision page.
        /// </summary>
        private int
            _forgottenPasswordClicks = 0;

        /// <summary>
        /// Cleared while a command is running and set again when it ends; AllowLogin also requires
        /// LoginEnabled, so the button stays off while the fields are in an invalid combination.
        /// </summary>
        private bool _allowLogin = true;

        public LoginViewModel(ILifetimeScope lifetime, INotificationService notificationService, INativeService nativeService, IMobileBillingService mobileBillingService) : base(
            lifetime.Resolve<IDispatcherService>(), lifetime)
        {
            _nativeService = nativeService;
            _mobileBillingService = mobileBillingService;
            _notificationService = notificationService;
            _pageService = lifetime.Resolve<IPageService>();
            // Pre-fills the user name that FinaliseLogon saved under the same key at the last
            // successful login.
            _userName = SettingRepository.GetSetting("LastUserIdLogin", string.Empty);
            this._customerRepository = lifetime.Resolve<IClientCustomerRepository>();
            PageTitle = "Login";
        }

        /// <summary>
        /// Without forceLoad, a configuration already in memory is kept and no server call is made.
        /// A successful fetch overwrites the field and the JSON cache. If the fetch throws, an
        /// in-memory configuration wins, even when forceLoad asked for a fresh one; only when none
        /// exists is the cached JSON deserialised, and with no cache the field stays null.
        /// </summary>
        private async Task LoadSecurityConfiguration(bool forceLoad = false)
        {
            if (_securityConfiguration != null && !forceLoad) return;
            try
            {
                _securityConfiguration = await ServerSecurityApi.GetConfiguration(new GetConfigurationRequest());
                //Update caches
                SettingRepository.SetSetting("LocalSecurityConfiguration",
                    JsonConvert.SerializeObject(_securityConfiguration));
            }
            catch
            {
                //Use cache
                if (_securityConfiguration != null) return;

                var configurationJson = SettingRepository.GetSetting("LocalSecurityConfiguration");
                if (!string.IsNullOrWhiteSpace(configurationJson))
                {
                    _securityConfiguration =
                        JsonConvert.DeserializeObject<ClientSecurityConfiguration>(configurationJson);
                }
            }
        }

        /// <summary>
        /// Returning null leaves the user on the login page: this happens when the device is not
        /// provisioned, when someone is already logged in, or when neither automatic path applies
        /// or succeeds. Both automatic paths run Authenticate and then Authorise, which itself
        /// returns null after showing a message on failure.
        /// </summary>
        public override async Task<PageRedirect> GetNextPage(NavigationDirection mode, params string[] parameters)
        {
            if (!ProvisioningService.IsProvisioned())
            {
                return null;
            }

            if (SecurityService.CurrentUser != null)
            {
                //already logged in, go back to whatever we last did
                return null;
            }
           

            // Loaded before any automatic login so the on-screen OIDC flags are set and Authorise
            // can pick the SSO failure message when login is forced through OIDC.
            await LoadSecurityConfiguration();

            if (_securityConfiguration != null)
            {
                ForceOidcLogin = _securityConfiguration.ForceOidcLogin;
                OidcEnabled = _securityConfiguration.OidcEnabled;
            }

            var autoLoginUser = SecurityService.AutoLogin(DeviceInfo.Identifier);
            if (autoLoginUser != null)
            {
                // Keeps RememberMe on for the auto-login user so FinaliseLogon writes
                // LocalAutoLogin again and the user stays remembered.
                RememberMe = true;
                var authenticatedUser = await Authenticate(autoLoginUser.UserId);
                return await Authorise(authenticatedUser);
            }

            var signedUpUser = SettingRepository.GetSetting("SignedUpUser");
            // Both the user name and the password setting must exist; they are copied into
            // UserName and Password because Authenticate reads its credentials from those
            // properties.
            if (signedUpUser != null)
            {
                var signedUpUserPassword = SettingRepository.GetSetting("SignedUpUserPassword");
                if (signedUpUserPassword != null)
                {
                    UserName = signedUpUser;
                    Password = signedUpUserPassword;
                    var authenticatedUser = await Authenticate();
                    return await Authorise(authenticatedUser);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when the platform gives back a blank identity or when either the native
        /// call or the server call throws; AuthenticateCommand then decides whether to fall back to
        /// normal authentication or to report an SSO failure.
        /// </summary>
        private async Task<UserAuthenticated> OidcAuthenticate(ISecurityConfiguration configuration)
        {
            try
            {
                var identity = await _nativeService.AuthenticateOidc(configuration.OidcAuthority,
                    configuration.OidcClientId,
                    configuration.OidcSecret,
                    configuration.OidcUserIdClaim);
                if (!string.IsNullOrWhiteSpace(identity))
                {
                    return await ServerSecurityApi.AuthenticateOidc(new AuthenticateOidcRequest() { Identity = identity });
                }
                //else not supported by platform just fall through
            }
            catch
            {
                // Oidc may not be supported in client configuration - fall through which will return null
            }

            return null;
        }

        /// <summary>
        /// Sign-up is only offered on an unprovisioned device, and registration only on a
        /// provisioned one, where the customer repository decides. Any navigation parameter turns
        /// sign-up off; Authenticate uses the first parameter as the base URL for new-device login.
        /// </summary>
        protected override void OnInitialize()
        {
            SignUpEnabled = !ProvisioningService.IsProvisioned();
            if (SignUpEnabled)
            {
                RegistrationEnabled = false;
            }
            else if (ProvisioningService.IsProvisioned())
            {
                RegistrationEnabled = _customerRepository.RegistrationEnabled();
            }

            if (Parameters != null && Parameters.Length > 0)
            {
                SignUpEnabled = false;
            }
        }

        public override Orientation GetOrientation()
        {
            return Orientation.All;
        }
        
        protected override void OnDataBound()
        {
        }

        protected override void OnConfigureMenu()
        {
        }

        /// <summary>
        /// Combines the busy flag with LoginEnabled, which is why every setter that changes
        /// LoginEnabled also raises AllowLogin.
        /// </summary>
        public bool AllowLogin
        {
            get
            {
                return _allowLogin && LoginEnabled;
            }
            set
            {
                _allowLogin = value;
                RaisePropertyChanged(() => AllowLogin);
            }
        }

        /// <summary>
        /// Raises LoginEnabled, AllowLogin and SignInLabel as well, because all three read
        /// UserName.
        /// </summary>
        public string UserName
        {
            get { return _userName; }
            set
            {
                _userName = value;
                RaisePropertyChanged(() => UserName);
                RaisePropertyChanged(() => LoginEnabled);
                RaisePropertyChanged(() => AllowLogin);
                RaisePropertyChanged(() => SignInLabel);
            }
        }

        /// <summary>
        /// The two-factor code, sent only on the provisioned credential path in Authenticate.
        /// </summary>
        public string Code
        {
            get
            {
                return _code;
            }
            set
            {
                _code = value;
                RaisePropertyChanged(() => Code);
            }
        }

        private string _password = string.Empty;

        /// <summary>
        /// Raises the same dependent properties as UserName, since LoginEnabled and SignInLabel
        /// also read Password.
        /// </summary>
        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                RaisePropertyChanged(() => Password);
                RaisePropertyChanged(() => LoginEnabled);
                RaisePropertyChanged(() => AllowLogin);
                RaisePropertyChanged(() => SignInLabel);
            }
        }

        /// <summary>
        /// Read by FinaliseLogon: when false, LocalAutoLogin is cleared so the next start has no
        /// remembered user.
        /// </summary>
        public bool RememberMe
        {
            get { return _rememberMe; }
            set
            {
                _rememberMe = value;
                RaisePropertyChanged(() => RememberMe);
            }
        }

        /// <summary>
        /// Feeds LoginEnabled so an OIDC login with empty fields can be enabled; SignInLabel reads
        /// the configuration's own flag rather than this property.
        /// </summary>
        public bool OidcEnabled
        {
            get { return _oidcEnabled; }
            set
            {
                _oidcEnabled = value;
                RaisePropertyChanged(() => OidcEnabled);
                RaisePropertyChanged(() => ForceOidcLogin);
                RaisePropertyChanged(() => LoginEnabled);
                RaisePropertyChanged(() => AllowLogin);
                RaisePropertyChanged(() => SignInLabel);
            }
        }

        /// <summary>
        /// Used for binding; AuthenticateCommand and Authorise read ForceOidcLogin from the
        /// configuration object instead of this property.
        /// </summary>
        public bool ForceOidcLogin
        {
            get { return _forceOidcLogin; }
            set
            {
                _forceOidcLogin = value;
                RaisePropertyChanged(() => ForceOidcLogin);
                RaisePropertyChanged(() => OidcEnabled);
                RaisePropertyChanged(() => LoginEnabled);
                RaisePropertyChanged(() => AllowLogin);
                RaisePropertyChanged(() => SignInLabel);
            }
        }

        /// <summary>
        /// Set to true by Authenticate when the server answers TwoFactorCodeRequired, so the screen
        /// can show the code field.
        /// </summary>
        public bool CodeRequired
        {
            get
            {
                return _codeRequired;
            }
            set
            {
                _codeRequired = value;
                RaisePropertyChanged(() => CodeRequired);
            }
        }

        /// <summary>
        /// Used to alter texts which are meant to indicate Windows or OIDC based log.
        /// </summary>
        public string SignInLabel
        {
            get
            {
                // "Single Sign On" appears only when the configuration enables OIDC and both
                // fields are blank, which is the same condition under which AuthenticateCommand
                // tries OIDC; for example, typing one character into UserName switches the label
                // back to "Sign In".
                if (_securityConfiguration == null || !_securityConfiguration.OidcEnabled)
                {
                    return T["SignIn_SignInButton|Sign In"];
                }

                if (!string.IsNullOrWhiteSpace(UserName) || !string.IsNullOrWhiteSpace(Password))
                {
                    return T["SignIn_SignInButton|Sign In"];
                }

                return T["SignInOIDC_SignInButton|Single Sign On"];
            }
        }

        /// <summary>
        /// Always false on an unprovisioned device. When provisioned, a missing customer config
        /// counts as enabled, and only an explicit false in EnableKeepLoggedIn disables the option.
        /// </summary>
        public bool KeepLoggedInEnabled
        {
            get
            {
                bool enableKeepLoggedIn = false;
                if (ProvisioningService.IsProvisioned())
                {
                    var features = _customerRepository.GetCustomerConfig(null);

                    enableKeepLoggedIn = (features == null || features.EnableKeepLoggedIn != false);
                }

                return enableKeepLoggedIn;
            }
        }

        public bool RegistrationEnabled { get; private set; }

        public bool SignUpEnabled { get; private set; }

        /// <summary>
        /// True when both fields are filled, or when OIDC is enabled and both are blank; for
        /// example, UserName "x" with an empty Password gives false whether or not OIDC is on.
        /// </summary>
        public bool LoginEnabled
        {
            get {
                return (!string.IsNullOrWhiteSpace(UserName) && !string.IsNullOrWhiteSpace(Password) ||
                       (OidcEnabled && string.IsNullOrWhiteSpace(UserName) &&
                        string.IsNullOrWhiteSpace(Password)));
                    }
        }

        public ICommand ForgottenPasswordCommand
        {
            get
            {
                // A new RelayCommand is built on every get, but the tap counter lives in a field,
                // so taps are still counted across command instances.
                return new RelayCommand(async () =>
                {
                    if (string.IsNullOrWhiteSpace(UserName))
                    {
                        _forgottenPasswordClicks++;

                        if (_forgottenPasswordClicks > 4)
                        {
                            _forgottenPasswordClicks = 0;
                            NavigationService.Navigate(new PageRedirect("Provision", string.Empty));
                        }
                        else
                        {
                            _pageService.ShowMessage("You must enter a User Name to reset a password.", null);
                        }
                    }
                    else
                    {
                        // Disables login and shows the busy state for the duration of the request;
                        // the finally block restores both whether the call succeeds or throws.
                        AllowLogin = false;
                        IsWorking = true;
                        try
                        {
                            // A provisioned device asks for a reset link by user name. Otherwise
                            // the user name is sent as the email together with the template
                            // customer id from app settings; GetTemplateCustomerId throws on bad
                            // settings, and the catch shows that message.
                            if (ProvisioningService.IsProvisioned())
                            {
                                await ServerSecurityApi.SendActivationLink(new SendActivationLinkRequest
                                { Username = UserName });
                                _pageService.ShowMessage("Password reset link has been sent. Please check your email.", null);
                            }
                            else
                            {
                                var result = await ServerSecurityApi.SendPasswordResetLinkForNewDevice(new SendPasswordResetLinkForNewDeviceRequest
                                {
                                    Request = new SendPasswordResetLinkForNewDeviceRequestModel
                                    {
                                        Email = this.UserName,
                                        TemplateCustomerId = GetTemplateCustomerId(),
                                    }
                                });

                                _pageService.ShowMessage(result.Message, null);
                            }
                        }
                        catch (Exception ex)
                        {
                            _pageService.ShowMessage("There was a problem sending the password reset. " + ex.Message, null);
                        }
                        finally
                        {
                            AllowLogin = true;
                            IsWorking = false;
                        }
                    }
                });
            }
        }

        public ICommand AuthenticateCommand
        {
            get
            {
                // Flow: pick a remembered user id, optionally try OIDC, fall back to Authenticate,
                // then hand the result to Authorise and navigate only if it returns a page.
                return new RelayCommand(async () =>
                {
                    AllowLogin = false;
                    IsWorking = true;
                    var isProvisioned = ProvisioningService.IsProvisioned();
                    Guid? userId = null;
                    UserAuthenticated authenticatedUser = null;

                    if (isProvisioned)
                    {
                        // With auto-login configured, the remembered id makes Authenticate
                        // authenticate by user id instead of by the typed credentials.
                        var autoLoginUser = SecurityService.AutoLogin(DeviceInfo.Identifier);
                        if (autoLoginUser != null)
                        {
                            userId = autoLoginUser.UserId;
                        }

                        // Forces a reload so the latest OIDC flags are used; if the server fails,
                        // the previous or cached configuration is kept.
                        await LoadSecurityConfiguration(true);
                        if (_securityConfiguration != null && _securityConfiguration.OidcEnabled &&
                            string.IsNullOrWhiteSpace(UserName) &&
                            string.IsNullOrWhiteSpace(Password))
                        {
                            // OIDC is skipped for a remembered user unless login is forced; in
                            // that case the remembered id goes through Authenticate.
                            if (userId == null || _securityConfiguration.ForceOidcLogin)
                            {
                                authenticatedUser = await OidcAuthenticate(_securityConfiguration);
                            }

                            // When forced OIDC fails, a synthetic failure stops the credential
                            // fallback; it has no User, so Authorise shows the SSO connectivity
                            // message.
                            if (authenticatedUser == null && _securityConfiguration.ForceOidcLogin)
                            {
                                authenticatedUser = new UserAuthenticated { Result = AuthenticateResult.Failure };
                            }
                        }
                    }

                    if (authenticatedUser == null)
                    {
                        authenticatedUser = await Authenticate(userId);
                    }

                    if (isProvisioned)
                    {
                        // A result without a local user starts a background download of the user,
                        // device and role tables without waiting for it.
                        if (authenticatedUser.User == null)
                        {
                            SyncEngine?.BeginSynchronize("velvobex_User", "velvobex_Device",
                                "velvobex_UserRole");
                        }
                    }
                    else
                    {
                        // On a new device a non-failing result returns here, because Authenticate
                        // has already stored the provision key and reset navigation; only failures
                        // continue so Authorise can show a message and re-enable login.
                        if (!authenticatedUser.IsFailure()) return;
                    }

                    var nextPage = await Authorise(authenticatedUser);
                    // Authorise returns null on failure or cancellation, in which case the page
                    // stays as it is.
                    if (nextPage != null)
                        this.NavigationService.Navigate(nextPage);
                });
            }
        }

        public ICommand SignUpCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // Disabled before navigating away; OnRefresh turns AllowLogin back on when the
                    // user navigates back.
                    AllowLogin = false;
                    IsWorking = true;
                    NavigationService.Navigate("SignUp");
                });
            }
        }

        public ICommand RegisterCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // Same pattern as sign-up: login stays disabled until OnRefresh sees a back
                    // navigation.
                    AllowLogin = false;
                    IsWorking = true;
                    NavigationService.Navigate("Register");
                });
            }
        }
        

        /// <summary>
        /// With a null rememberedUserId the typed credentials and Code are used; otherwise the
        /// server authenticates the stored user id. If the server call throws, the matching local
        /// SecurityService check runs instead. On a new device, every exception is turned into a
        /// failure result.
        /// </summary>
        private async Task<UserAuthenticated> Authenticate(Guid? rememberedUserId = null)
        {
            UserAuthenticated authenticatedUser;

            if (ProvisioningService.IsProvisioned())
            {
                try
                {
                    if (rememberedUserId == null)
                    {
                        authenticatedUser = await ServerSecurityApi.AuthenticateCustomer(new AuthenticateCustomerRequest
                        { Username = UserName, Password = Password, Code = Code, IncrementInvalidAttempts = false });
                    }
                    else
                    {
                        authenticatedUser = await ServerSecurityApi.AuthenticateUserId(new AuthenticateUserIdRequest
                        { RememberedUserId = rememberedUserId.Value });
                    }

                    // The result is still returned to Authorise, which shows the 2FA prompt
                    // message.
                    if (authenticatedUser.Result == AuthenticateResult.TwoFactorCodeRequired)
                    {
                        CodeRequired = true;
                    }

                    if (authenticatedUser.IsSuccess())
                    {
                        // A successful server login needs a local user record; if there is none,
                        // the user and role tables are synchronised and awaited before looking
                        // again.
                        var user = UserRepository.FindUserByUserId(authenticatedUser.User.UserId);
                        if (user == null)
                        {
                            //just do the essentials, then we can sync the rest in the background, after we record telemetry
                            await SyncEngine.Synchronize("velvobex_User", "velvobex_UserRole");

                            //lets go look in db again
                            user = UserRepository.FindUserByUserId(authenticatedUser.User.UserId);
                        }

                        // The server's User is replaced only when a local record exists, so roles
                        // come from the local database; otherwise the server's object is kept.
                        if (user != null)
                            authenticatedUser.User = user; //patch up return with user with respective roles etc.
                    }
                }
                catch (Exception)
                {
                    // If the server fails to authenticate, attempt to authenticate locally.

                    if (rememberedUserId == null)
                    {
                        authenticatedUser = SecurityService.Authenticate(UserName, Password);
                    }
                    else
                    {
                        authenticatedUser = SecurityService.ValidateUser(rememberedUserId.Value);
                    }

                }

                // Any failure, from the server or the local check, starts a background sync of the
                // user tables without waiting for it.
                if (authenticatedUser.IsFailure())
                {
                    //try re-start-download
                    SyncEngine?.BeginSynchronize("velvobex_User", "velvobex_Device",
                        "velvobex_UserRole");
                }
            }
            else
            {
                // Authenticate with new device.
                try
                {
                    var authenticateWithNewDeviceRequestModel = new AuthenticateWithNewDeviceRequestModel
                    { UserName = UserName, Password = Password };

                    // The first navigation parameter, when present, is sent as the base URL for
                    // new-device login.
                    if (Parameters != null && Parameters.Length > 0)
                    {
                        authenticateWithNewDeviceRequestModel.BaseUrl = Parameters[0];
                    }
                    var response = await ServerSecurityApi.AuthenticateWithNewDevice(
                        new AuthenticateWithNewDeviceRequest
                        {
                            Request = authenticateWithNewDeviceRequestModel
                        });

                    authenticatedUser = response.AuthenticationResult;
                    // A success without a provision key is turned into a failure carrying a
                    // support message. Otherwise the key is stored under
                    // ActivatedCustomerReference, which MainViewModel.GetNextPage reads to
                    // redirect to Provision, and the user id is stored for auto-login.
                    if (!response.AuthenticationResult.IsFailure())
                    {
                        if (string.IsNullOrWhiteSpace(response.ProvisionKey))
                        {
                            authenticatedUser = UserAuthenticated.Failure;
                            authenticatedUser.Message =
                                "Invalid provision key returned by the server. Please contact support.";
                        }
                        else
                        {
                            SettingRepository.SetSetting("ActivatedCustomerReference", response.ProvisionKey);
                            SettingRepository.SetSetting("LocalAutoLogin",
                                response.AuthenticationResult.User.UserId.ToString());
                            NavigationService.Reset();
                        }
                    }
                }
                catch (HttpRequestException httpEx)
                {
                    authenticatedUser = UserAuthenticated.Failure;
                    // Removes the ", see inner exception." suffix so the message Authorise shows
                    // reads cleanly.
                    authenticatedUser.Message = httpEx.Message?.Replace(", see inner exception.", null);
                }
                catch (Exception)
                {
                    authenticatedUser = UserAuthenticated.Failure;
                }
            }

            return authenticatedUser;
        }

        /// <summary>
        /// Checks run in order: missing user, failure results, subscription, server message,
        /// notification, user switch, password state, then FinaliseLogon. A null return means stay
        /// on the page, with AllowLogin and IsWorking restored.
        /// </summary>
        private async Task<PageRedirect> Authorise(UserAuthenticated authenticatedUser)
        {

            var redirectToPage = "Main";

            // A missing User is handled before IsFailure, so the switch below only sees failures
            // that still carry a user; the password is cleared for the next try.
            if (authenticatedUser.User == null)
            {
                if (_securityConfiguration != null && _securityConfiguration.ForceOidcLogin)
                {
                    await _pageService.ShowMessageAsync("Failed to login using SSO.\r\nEnsure you have connectivity.");
                }
                else
                {
                    await _pageService.ShowMessageAsync(authenticatedUser.Message ?? "Login failed due to an incorrect username or password.");
                }
                Password = null;
                AllowLogin = true;
                IsWorking = false;

                return null;
            }

            if (authenticatedUser.IsFailure())
            {
                switch (authenticatedUser.Result)
                {
                    case AuthenticateResult.UserAccountNotActivated:
                        {
                            if (await _pageService.ShowMessageAsync("Your account is awaiting activation. Please check your email for the activation link we have sent. Didn't get it? Tap 'Resend' and we will send you a new one.", "Account Activation", "OK", "Resend"))
                            {
                                // Prefers the stored environment-aware user name over the typed
                                // one when resending the activation link.
                                var userName = settingRepository.GetSetting("EnvironmentAwareUserName") ?? this.UserName;
                                try
                                {
                                    await ServerSecurityApi.SendActivationLinkForNewDevice(
                                        new SendActivationLinkForNewDeviceRequest
                                        {
                                            Request = new SendActivationLinkForNewDeviceRequestModel
                                            {
                                                UserName = userName
                                            }
                                        });
                                    await _pageService.ShowMessageAsync("If your email address is registered with us you will shortly receive a new activation link. Note that you must activate the account by clicking on the activation link when you get the e-mail before you can login.");
                                }
                                catch (Exception ex)
                                {
                                    await _pageService.ShowMessageAsync("Failed to resend activation link. ");
                                }
                            }
                            // Returns a Main redirect whether or not the link was resent, so
                            // unlike the other failures this one navigates.
                            return new PageRedirect(redirectToPage);
                        }
                    case AuthenticateResult.TwoFactorCodeRequired:
                        {
                            await _pageService.ShowMessageAsync(authenticatedUser.Message ?? "Your account requires a 2FA code to login, enter the code from your authenticator and try again.");
                            break;
                        }
                    case AuthenticateResult.IncorrectTwoFactorCode:
                        {
                            await _pageService.ShowMessageAsync(authenticatedUser.Message ?? "Login failed. Please check your 2FA Code.");
                            break;
                        }
                    default:
                        {
                            await _pageService.ShowMessageAsync(authenticatedUser.Message ?? "Your account has been disabled, please contact your system administrator.");
                            break;
                        }
                }

                AllowLogin = true;
                IsWorking = false;

                return null;
            }

            // Computed before the server message is shown, so a message still appears before the
            // billing redirect. The redirect always passes ServiceExpired, even for an AdminLocked
            // account.
            bool noValidSubscription = authenticatedUser.AccountStatus == AccountStatus.AdminLocked ||
                                       authenticatedUser.AccountStatus == AccountStatus.ServiceExpired ||
                                       _mobileBillingService.GetSubscriptionStatus() == SubscriptionStatus.Expired;

            if (authenticatedUser.Message != null)
            {
                await _pageService.ShowMessageAsync(authenticatedUser.Message);
            }

            if (noValidSubscription)
            {
                return new PageRedirect("BillingDetails", AccountStatus.ServiceExpired.ToString());
            }

            // Only reached with a valid subscription, so expired accounts never queue the
            // notification.
            if (authenticatedUser.Notification != null)
            {
                _notificationService.EnqueueAlert(authenticatedUser.Notification);
            }


            if (UserHasChanged(authenticatedUser.User))
            {
                // Unsynchronised customer changes require the user to confirm; cancelling returns
                // null and leaves the previous user's data in place.
                if (SyncEngine.HasCustomerTableChanges() && !await _pageService.ShowMessageAsync("Logging on as a different user will cause any unsynchronised changes to be lost.\nContinue?", "Data Loss", MessageBoxButton.OKCancel))
                {
                    AllowLogin = true;
                    IsWorking = false;
                    return null;
                }

                // A missing or unparsable stored id becomes Guid.Empty and is then passed to
                // ResetUserTables as null.
                if (!Guid.TryParse(SettingRepository.GetSetting(LastLoggedInUserId), out var lastUserId)) {
                    lastUserId = Guid.Empty;
                }

                await SyncEngine.ResetUserTables(authenticatedUser.User?.UserId, lastUserId == Guid.Empty ? null : (Guid?)lastUserId);
                
            }

            // Password prompts apply only when SecurityService allows changing the user on this
            // device. For example, PasswordNeedsChanging with PasswordExpiryInDays 0 takes the
            // expired branch, while 5 asks "due to expire in 5 days".
            if (SecurityService.AllowChangeUser(DeviceInfo.Identifier))
            {
                if (authenticatedUser.Result == AuthenticateResult.PasswordResetByAdmin)
                {
                    await _pageService.ShowMessageAsync("Your password has been reset, you will need to create a new one.");
                    redirectToPage = "ChangePassword";
                }
                else if (authenticatedUser.Result == AuthenticateResult.PasswordExpired ||
                         (authenticatedUser.PasswordNeedsChanging && authenticatedUser.PasswordExpiryInDays < 1))
                {
                    await _pageService.ShowMessageAsync("Your password has expired, you will need to create a new one.");
                    redirectToPage = "ChangePassword";
                }
                else if (authenticatedUser.PasswordNeedsChanging)
                {
                    var userChangePassword = await _pageService.ShowMessageAsync("Your password is due to expire in " + authenticatedUser.PasswordExpiryInDays + " days, do you want to change it now?", "Password Expiring", MessageBoxButton.OKCancel);
                    redirectToPage = userChangePassword ? "ChangePassword" : "Main";
                }
            }

            // Runs even when redirecting to ChangePassword, so the user is set before that page
            // opens.
            FinaliseLogon(authenticatedUser.User);

            return new PageRedirect(redirectToPage);
        }

        /// <summary>
        /// False on a first login, where no parsable id is stored and it becomes Guid.Empty, and
        /// false for the same id; only a different, previously stored id counts as a change.
        /// </summary>
        private bool UserHasChanged(User user)
        {
            if (!Guid.TryParse(SettingRepository.GetSetting(LastLoggedInUserId), out var lastUserId))
            {
                lastUserId = Guid.Empty;
            }

            return user.UserId != lastUserId && lastUserId != Guid.Empty;
        }

        /// <summary>
        /// Stores the typed user name for the constructor's pre-fill and the user id for
        /// UserHasChanged. LocalAutoLogin is set to the id only when RememberMe is on and to null
        /// otherwise; the sync engine and SecurityService then receive the user before telemetry is
        /// recorded.
        /// </summary>
        private void FinaliseLogon(User user)
        {
            SettingRepository.SetSetting("LastUserIdLogin", UserName);
            SettingRepository.SetSetting(LastLoggedInUserId, user.UserId.ToString());
            SettingRepository.SetSetting("LocalAutoLogin", RememberMe ? user.UserId.ToString() : null);
            SyncEngine.UserId = user.UserId;
            SettingRepository.SetSetting(LastLoggedInUser, user.Name);
            SecurityService.SetUser(user, false);
            TelemetryService.RecordTelemetry("LogOn", $"User {user.FullName} logged on.");
        }

        public override bool CanGoBack
        {
            // The login page cannot be left by going back.
            get { return false; }
        }

        public override void OnRefresh(NavigationDirection direction, string previousPage)
        {
            // Coming back from sign-up, register or another page re-enables login. A user
            // registered in the background replaces the name through the property, so dependent
            // notifications fire; the comparison ignores case, so a case-only difference is left
            // alone.
            if (direction == NavigationDirection.NavigatedBack)
            {
                AllowLogin = true;

                // Check for registration requests (from a hot-linked url e.g)
                var registeredUser = SettingRepository.GetSetting("RegisteredUser");
                if (registeredUser != null && !registeredUser.Equals(_userName, StringComparison.OrdinalIgnoreCase))
                {
                    // A user has been registered in the background, update the username.
                    UserName = registeredUser;
                }
            }

            base.OnRefresh(direction, previousPage);
        }

        /// <summary>
        /// Throws when app settings are missing or CustomerId is not a GUID;
        /// ForgottenPasswordCommand's catch appends that message to its error text.
        /// </summary>
        private Guid GetTemplateCustomerId()
        {
            var appSettings = configurationRepository.GetAppSettings();

            if (appSettings == null)
                throw new Exception("Invalid app configuration, no settings provided");

            if (!Guid.TryParse(appSettings.CustomerId, out var customerId))
                throw new Exception("Invalid app configuration, no customer ID provided");

            return customerId;
        }
    }
}
