/*
 * Request objects for the /ServerSecurity routes used by ServerSecurityApi. Each class ties a
 * route path to a reply type through IReturn, or through IReturnVoid for the two activation-link
 * requests. Some classes carry loose fields such as Username and Password. Others wrap a single
 * model object in a property named Request or ConfirmModel, so the model's shape is set by that
 * type and not here.
 */
using System;
using Velvobex.Portable.Model.Api;
using Velvobex.Portable.Models;
using Velvobex.Portable.Models.Security;

using Velvobex.Portable.Interfaces;
using UserAuthenticated = Velvobex.Portable.Models.Security.UserAuthenticated;

namespace Velvobex.Portable.Model.Api
{
    [Route("/ServerSecurity/SendActivationLink")]
    public class SendActivationLinkRequest : IReturnVoid
    {
        /// <summary>
        /// The username is the only input; nothing comes back, as the class is IReturnVoid.
        /// </summary>
        public string Username { get; set; }
    }
    
    [Route("/ServerSecurity/SendActivationLinkForNewDevice")]
    public class SendActivationLinkForNewDeviceRequest : IReturnVoid
    {
        /// <summary>
        /// The type is written fully qualified, but it is the same model the
        /// Velvobex.Portable.Models import brings in.
        /// </summary>
        public Velvobex.Portable.Models.SendActivationLinkForNewDeviceRequestModel Request { get; set; }
    }

    [Route("/ServerSecurity/SendPasswordResetLinkForNewDevice")]
    public class SendPasswordResetLinkForNewDeviceRequest : IReturn<SendPasswordResetLinkForNewDeviceResponseModel>
    {
        public SendPasswordResetLinkForNewDeviceRequestModel Request { get; set; }
    }
    
    /// <summary>
    /// Has no fields, so the route alone names the call.
    /// </summary>
    [Route("/ServerSecurity/GetConfiguration")]
    public class GetConfigurationRequest : IReturn<ISecurityConfiguration>
    {
    }

    [Route("/ServerSecurity/RequestAccount")]
    public class RequestAccountRequest : IReturn<RegisterResponseModel>
    {
        public RegisterRequestModel Request { get; set; }
    }

    [Route("/ServerSecurity/ActivateAccount")]
    public class ActivateAccountRequest : IReturn<RegisterResponseModel>
    {
        /// <summary>
        /// Unlike its neighbours, the wrapped model is named ConfirmModel instead of Request.
        /// </summary>
        public ConfirmRegisterModel ConfirmModel { get; set; }
    }

    [Route("/ServerSecurity/ChangePassword")]
    public class ChangePasswordRequest : IReturn<ChangePassword>
    {
        /// <summary>
        /// The three password strings are independent properties, and this class makes no
        /// comparison between NewPassword and PasswordConfirmation.
        /// </summary>
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
        public string PasswordConfirmation { get; set; }
    }

    [Route("/ServerSecurity/AuthenticateUserId")]
    public class AuthenticateUserIdRequest : IReturn<UserAuthenticated>
    {
        /// <summary>
        /// Left unset, RememberedUserId is Guid.Empty.
        /// </summary>
        public Guid RememberedUserId { get; set; }
    }

    [Route("/ServerSecurity/Authenticate")]
    public class AuthenticateRequest : IReturn<UserAuthenticated>
    {
        /// <summary>
        /// Username, Password and Code are independent strings, and any of them may be left null.
        /// </summary>
        public string Username { get; set; }

        public string Password { get; set; }

        public string Code { get; set; }
    }
    
    [Route("/ServerSecurity/AuthenticateWithNewDevice")]
    public class AuthenticateWithNewDeviceRequest : IReturn<Velvobex.Portable.Models.Security.UserAuthenticatedWithNewDevice>
    {
        public AuthenticateWithNewDeviceRequestModel Request { get; set; }
    }

    [Route("/ServerSecurity/AuthenticateCustomer")]
    public class AuthenticateCustomerRequest : IReturn<UserAuthenticated>
    {
        /// <summary>
        /// Has the same three strings as AuthenticateRequest plus this bool, which is false unless
        /// set.
        /// </summary>
        public bool IncrementInvalidAttempts { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string Code { get; set; }
    }

    [Route("/ServerSecurity/RequestSignUp")]
    public class RequestSignUpRequest : IReturn<SignUpResponseModel>
    {
        public SignUpRequestModel Request { get; set; }
    }

    [Route("/ServerSecurity/AuthenticateOidc")]
    public class AuthenticateOidcRequest : IReturn<UserAuthenticated>
    {
        /// <summary>
        /// Identity is the only field, so nothing else goes with this sign-in request.
        /// </summary>
        public string Identity { get; set; }
    }
}
