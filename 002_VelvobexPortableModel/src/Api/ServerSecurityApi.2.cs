using System.Threading.Tasks;
using Velvobex.Portable;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Models;
using Velvobex.Portable.Models.Security;
using UserAuthenticated = Velvobex.Portable.Models.Security.UserAuthenticated;

namespace Velvobex.Portable.Model.Api
{
    /// <summary>
    /// Client for sign-up, activation, password and login calls. Every method posts its request to
    /// the route declared on that request type.
    /// </summary>
    public class ServerSecurityApi : ClientService
    {
        /// <summary>
        /// A void-returning call: a successful send yields no data.
        /// </summary>
        public Task SendActivationLink(SendActivationLinkRequest request)
        {
            return PostAsync(request);
        }

        /// <summary>
        /// Void-returning like SendActivationLink, but the request wraps a request model instead of
        /// a bare username.
        /// </summary>
        public Task SendActivationLinkForNewDevice(SendActivationLinkForNewDeviceRequest request)
        {
            return PostAsync(request);
        }

        /// <summary>
        /// Unlike the activation sends, this call returns a response model.
        /// </summary>
        public Task<SendPasswordResetLinkForNewDeviceResponseModel> SendPasswordResetLinkForNewDevice(SendPasswordResetLinkForNewDeviceRequest request)
        {
            return PostAsync(request);
        }
        
        
        /// <summary>
        /// The result is typed as the ISecurityConfiguration interface, so the deserializer needs a
        /// concrete type to build.
        /// </summary>
        public Task<ISecurityConfiguration> GetConfiguration(GetConfigurationRequest request)
        {
            return PostAsync(request);
        }

        /// <summary>
        /// Returns the same RegisterResponseModel type as ActivateAccount.
        /// </summary>
        public Task<RegisterResponseModel> RequestAccount(RequestAccountRequest request)
        { 
            return PostAsync(request);
        }
            

        /// <summary>
        /// Takes a ConfirmRegisterModel and returns a RegisterResponseModel, the same type
        /// RequestAccount returns.
        /// </summary>
        public Task<RegisterResponseModel> ActivateAccount(ActivateAccountRequest request)
        {
            return PostAsync(request);
        }

        /// <summary>
        /// The result type has the same name as this method.
        /// </summary>
        public Task<ChangePassword> ChangePassword(ChangePasswordRequest request)
        {
			return PostAsync(request);
        }

/// <summary>
/// Signs in using only a remembered user id, with no password.
/// </summary>
public Task<UserAuthenticated> AuthenticateUserId(AuthenticateUserIdRequest request)
		{
			return PostAsync(request);
		}

		/// <summary>
		/// Takes a username, a password and a Code, and returns UserAuthenticated.
		/// </summary>
		public Task<UserAuthenticated> Authenticate(AuthenticateRequest request)
		{
			return PostAsync(request);
		}
        
        /// <summary>
        /// This is the only sign-in call that returns UserAuthenticatedWithNewDevice.
        /// </summary>
        public Task<UserAuthenticatedWithNewDevice> AuthenticateWithNewDevice(AuthenticateWithNewDeviceRequest request)
		{
			return PostAsync(request);
		}

		/// <summary>
		/// Same credentials as Authenticate, plus an IncrementInvalidAttempts flag.
		/// </summary>
		public Task<UserAuthenticated> AuthenticateCustomer(AuthenticateCustomerRequest request)
		{
			return PostAsync(request);
		}

		/// <summary>
		/// Returns a SignUpResponseModel, a different type from the RegisterResponseModel that
		/// RequestAccount returns.
		/// </summary>
		public Task<SignUpResponseModel> RequestSignUp(RequestSignUpRequest request)
		{
			return PostAsync(request);
		}

		/// <summary>
		/// Signs in with only an Identity string.
		/// </summary>
		public Task<UserAuthenticated> AuthenticateOidc(AuthenticateOidcRequest request)
		{
			return PostAsync(request);
		}
    }
}
