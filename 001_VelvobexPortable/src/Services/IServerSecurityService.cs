/*
 * Declares server-side account security: activation and password-reset links, account requests and
 * activation per device, password changes and validation, and several authentication paths (user
 * id, portal, username with code, customer, new device, OIDC). It also covers security
 * configuration and system report streams. Members are tagged Api(true), Api(false) or left
 * untagged, so a new member needs a decision on which marking it carries.
 */
using Velvobex.Portable.Api.Attributes;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Models;
using Velvobex.Portable.Models.Security;
using System;
using System.Collections.Generic;
using System.IO;

namespace Velvobex.Portable.Services
{
    [Api(true)]
    public interface IServerSecurityService
    {
        [Api(true)]
        void SendActivationLink(Guid customerId, string username);

        /// <summary>
        /// Overload that takes a User directly instead of a customer id and username, and carries
        /// no Api attribute.
        /// </summary>
        void SendActivationLink(User user);

        [Api(false)]
        void SendActivationLinkForNewDevice(SendActivationLinkForNewDeviceRequestModel request, string remoteIp);

        [Api(false)]
        SendPasswordResetLinkForNewDeviceResponseModel SendPasswordResetLinkForNewDevice(SendPasswordResetLinkForNewDeviceRequestModel request, string remoteIp);

        void SendPasswordResetLink(Guid customerId, Guid userId);

        [Api(true)]
        ISecurityConfiguration GetConfiguration(Guid customerId);

        [Api(true)]
        RegisterResponseModel RequestAccount(Guid customerId, Guid deviceIdentifier, RegisterRequestModel request);

        [Api(true)]
        RegisterResponseModel ActivateAccount(Guid customerId, Guid deviceIdentifier, ConfirmRegisterModel confirmModel);

        /// <summary>
        /// Untagged overload with requireOldPassword; the Api-tagged overload below has the same
        /// parameters except that flag.
        /// </summary>
        ChangePassword ChangePassword(Guid customerId, Guid userId, string oldPassword, string newPassword, string passwordConfirmation, string remoteIp, bool requireOldPassword);

        [Api(true)]
        ChangePassword ChangePassword(Guid customerId, Guid userId, string oldPassword, string newPassword, string passwordConfirmation, string remoteIp);

        /// <summary>
        /// Takes an optional user id together with a remembered user id and the caller's remote IP.
        /// </summary>
        [Api(true)]
        UserAuthenticated AuthenticateUserId(Guid? userId, Guid rememberedUserId, string remoteIp);

        UserAuthenticated AuthenticatePortalUserId(Guid? userId, Guid rememberedUserId, string remoteIp);

        [Api(true)]
        UserAuthenticated Authenticate(string username, string password, string code, string remoteIp);

        [Api(false)]
        UserAuthenticatedWithNewDevice AuthenticateWithNewDevice(AuthenticateWithNewDeviceRequestModel request, string remoteIp);

        /// <summary>
        /// Customer-scoped variant of Authenticate with an extra incrementInvalidAttempts flag.
        /// </summary>
        [Api(true)]
        UserAuthenticated AuthenticateCustomer(Guid customerId, string username, string password, string code, string remoteIp, bool incrementInvalidAttempts);

        [Api(false)]
        SignUpResponseModel RequestSignUp(SignUpRequestModel request, string remoteIp);

        void UpdateUserState(User user);

        ISecurityConfiguration GetSecurityConfiguration(Guid customerId);

        void UpdateSecurityConfiguration(Guid customerId, ISecurityConfiguration configuration);

        /// <summary>
        /// Checks a candidate password against earlier password hash values for a customer and
        /// returns a list of string key/value pairs.
        /// </summary>
        List<KeyValuePair<string, string>> ValidatePassword(string newPassword, List<string> oldPasswordHashValues, Guid customerId);

        ChangePassword ValidatePasswordChangeRequest(ChangePasswordRequest request);

        User FindUserByExternalId(string externalId);

        [Api(true)]
        UserAuthenticated AuthenticateOidc(Guid customerId, string identity);

        /// <summary>
        /// Returns a Stream for a system report chosen by name.
        /// </summary>
        Stream GetSystemReportStream(string reportName);
    }
}
