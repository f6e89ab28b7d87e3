/*
 * Keeps the signed-in user and checks credentials against the local user repository. Authenticate
 * and ValidateUser decide between success, disabled and failure. SetUser records the result and
 * passes the user id to logging. ClearUser records a log-off telemetry entry and clears the local
 * auto-login setting. When the server security configuration enables OIDC, it also signs out
 * there. That configuration comes from the server and is copied to a setting, which is read back
 * when the server call fails.
 */
using System;
using System.Threading.Tasks;
using Autofac;
using Newtonsoft.Json;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Model.Api;
using Velvobex.Portable.Model.Repositories;
using Velvobex.Portable.Models;
using Velvobex.Portable.Models.Security;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;
using Velvobex.Portable.UI;

namespace Velvobex.Portable.Model.Services
{
	public class SecurityService : ISecurityService
	{
		private const string LocalAutoLoginSettingKey = "LocalAutoLogin";
		private readonly IProvisioningService _provisioningService;
		private readonly IUserRepository _userRepository;
		private readonly ISettingRepository _settingRepository;
		private readonly INativeService _nativeService;
		private string _url;
		private ServerSecurityApi _serverSecurityApi;
		private Interfaces.ISecurityConfiguration _securityConfiguration;

		public SecurityService(IProvisioningService provisioningService, IUserRepository userRepository, ISettingRepository settingRepository, INativeService nativeService)
		{
			_provisioningService = provisioningService;
			_userRepository = userRepository;
			_settingRepository = settingRepository;
			_nativeService = nativeService;
		}

		/// <summary>
		/// Resolved from the container on first use rather than in the constructor.
		/// </summary>
		private readonly Lazy<ITelemetryService> _telemetryService =
			new Lazy<ITelemetryService>(
				() => Bootstrapper.Container.Resolve<ITelemetryService>());

		public bool AutoLoggedIn { get; private set; }

		public User CurrentUser { get; private set; }

		/// <summary>
		/// currentUser must not be null, since its UserId is read for logging.
		/// </summary>
		public void SetUser(User currentUser, bool autoLoggedIn)
		{
			CurrentUser = currentUser;
			AutoLoggedIn = autoLoggedIn;
			Bootstrapper.Container.Resolve<ILoggingService>().SetUser(currentUser.UserId);
		}

		/// <summary>
		/// async void: callers cannot await it, and any failure after the user is cleared is
		/// swallowed by the catch below.
		/// </summary>
		public async void ClearUser()
		{
			if (CurrentUser == null)
			{
				return;
			}

			_telemetryService.Value.RecordTelemetry("LogOff", "User " + CurrentUser.FullName + " logged off.");

			CurrentUser = null;
			_settingRepository.SetSetting(LocalAutoLoginSettingKey, null);

			try
			{
				// Must exist before LoadSecurityConfiguration, which calls it.
				if (this._serverSecurityApi == null)
				{
					this._serverSecurityApi = new ServerSecurityApi();
				}

				await LoadSecurityConfiguration();

				if (this._securityConfiguration != null && this._securityConfiguration.OidcEnabled)
				{
					await this._nativeService.LogOutOidc(
						this._securityConfiguration.OidcAuthority,
						this._securityConfiguration.OidcClientId,
						this._securityConfiguration.OidcSecret);
				}
			}
			catch
			{
				//Ignored
			}
		}

		public User AutoLogin(Guid deviceIdentifier)
		{
			var user = _userRepository.GetAutoLoginUser(deviceIdentifier);

			if (user == null)
			{
				// Checked only when the repository has no auto-login user for this device.
				var localAutoLogin = _settingRepository.GetSetting(LocalAutoLoginSettingKey);

				// The local auto login setting holds a user ID; if it is stored here, the user is logged in offline.
				Guid autoLogin;
				if (localAutoLogin != null && Guid.TryParse(localAutoLogin, out autoLogin))
				{
					// This offline path returns the user as found, without the role and group
					// population done below.
					return _userRepository.FindUserByUserId(autoLogin);
				}
			}

			if (user == null)
			{
				return null;
			}

			// Populate user roles and groups
			return _userRepository.PopulateUserRolesAndGroups(user);
		}

		/// <summary>
		/// True only when the repository has an auto-login user for the device; the local setting
		/// is not consulted.
		/// </summary>
		public bool AllowChangeUser(Guid deviceIdentifier)
		{
			return _userRepository.GetAutoLoginUser(deviceIdentifier) != null;
		}

		public UserAuthenticated Authenticate(string name, string password)
		{
			var user = _userRepository.GetUserByName(name);
			if (user == null)
			{
				return UserAuthenticated.Failure;
			}

			// Legacy check, replaces with BCrypt for better security
			if (user.Password == Helpers.EncryptionUtility.GetHash(password))
			{
				return ValidateUser(user);
			}

			// Check the password with BCrypt
			return Helpers.EncryptionUtility.VerifyBCryptHash(password, user.Password) ? ValidateUser(user) : UserAuthenticated.Failure;
		}

		public UserAuthenticated ValidateUser(Guid userId)
		{
			var user = _userRepository.FindUserByUserId(userId);
			if (user != null)
			{
				return ValidateUser(user);
			}
			return UserAuthenticated.Failure;
		}

		private UserAuthenticated ValidateUser(User user)
		{
			// Order matters: deleted users fail outright, disabled users return Disabled with the
			// user, and roles are loaded only for the rest.
			if (user.Deleted != null)
			{
				return UserAuthenticated.Failure;
			}

			if (user.Disabled != null)
			{
				return new UserAuthenticated
				{
					Result = AuthenticateResult.Disabled,
					User = user
				};
			}

			// Populate user roles and groups
			_userRepository.PopulateUserRolesAndGroups(user);

			// A user holding the deny-mobile-client role is reported as Disabled even though the
			// password matched.
			if (user.RoleNames.Contains(RoleRepository.DenyMobileClientRoleName))
			{
				return new UserAuthenticated
				{
					Result = AuthenticateResult.Disabled,
					User = user
				};
			}

			return new UserAuthenticated
			{
				Result = AuthenticateResult.Success,
				User = user
			};
		}

		public string Url
		{
			get
			{
				// Caches the provisioned URL once found; while the device is unprovisioned, each
				// read asks the provisioning service again and returns null.
				if (string.IsNullOrWhiteSpace(_url))
				{
					var provisioningInfo = _provisioningService.GetProvisioningInfo();
					if (provisioningInfo != null)
					{
						_url = provisioningInfo.Url;
					}
				}
				return _url;
			}
		}

		private async Task LoadSecurityConfiguration(bool forceLoad = false)
		{
			// Unless forced, an already loaded configuration is kept and the server is not called.
			if (this._securityConfiguration != null && !forceLoad)
			{
				return;
			}

			try
			{
				this._securityConfiguration = await this._serverSecurityApi.GetConfiguration(new GetConfigurationRequest());
				this._settingRepository.SetSetting("LocalSecurityConfiguration", JsonConvert.SerializeObject(this._securityConfiguration));
			}
			catch (Exception)
			{
				// maybe we are offline.
				// do we have any configuration already?
				if (this._securityConfiguration != null)
				{
					return;
				}

				// try load local config.
				var localConfig = this._settingRepository.GetSetting("LocalSecurityConfiguration");
				// With no stored copy either, the configuration stays null and ClearUser skips the
				// OIDC sign-out.
				if (!string.IsNullOrWhiteSpace(localConfig))
				{
					_securityConfiguration = JsonConvert.DeserializeObject<Security.ClientSecurityConfiguration>(localConfig);
				}
			}
		}
	}
}
