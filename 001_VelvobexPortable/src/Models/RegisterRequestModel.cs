using System;
using Velvobex.Portable.Helpers;

namespace Velvobex.Portable.Models
{
    /// <summary>
    /// The Email setter splits its input: BaseUrl comes from the value and the stored email is the
    /// user-name part. BaseUrl is only ever set here, so a request without an Email keeps a null
    /// BaseUrl.
    /// </summary>
    public class RegisterRequestModel : IEnvironmentAwareRequest
    {
        private string _email;

        public string BaseUrl { get; private set; }

        public string Email
        {
            get => _email;
            set
            {
                // set the base url
                BaseUrl = EnvironmentUrlHelper.GetBaseUrl(value);
                // set the email
                _email = EnvironmentUrlHelper.GetUserName(value);
            }
        }

        public string UserName { get; set; }
        public string Mobile { get; set; }
        public string Password { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public BaseDeviceInfo DeviceInfo { get; set; }
    }

    public class SignUpRequestModel : RegisterRequestModel
    {
        /// <summary>
        /// This field hides the base field and no member here reads it; Email still uses the base
        /// field.
        /// </summary>
        private string _email;

        public string CompanyName { get; set; }
        public Guid TemplateCustomerId { get; set; }
    }

    /// <summary>
    /// Email is split into BaseUrl and a user name, as in RegisterRequestModel.
    /// </summary>
    public class SendPasswordResetLinkForNewDeviceRequestModel : IEnvironmentAwareRequest
    {
        private string _email;
        public Guid TemplateCustomerId { get; set; }
        public string BaseUrl { get; private set; }
        public string Email
        {
            get => _email;
            set
            {
                // set the base url
                BaseUrl = EnvironmentUrlHelper.GetBaseUrl(value);
                // set the email
                _email = EnvironmentUrlHelper.GetUserName(value);
            }
        }
    }

    public class SendActivationLinkForNewDeviceRequestModel : IEnvironmentAwareRequest
    {
        private string _userName;

        /// <summary>
        /// Valid <b>username</b> or <b>emailaddress</b> for login.
        /// If email address is provided and the url contains a valid subdomain 
        /// the subdomain is used to resolve the account by email address  
        /// </summary>
        public string UserName
        {
            get => _userName;
            set
            {
                // set the base url
                BaseUrl = EnvironmentUrlHelper.GetBaseUrl(value);
                // set the email
                _userName = EnvironmentUrlHelper.GetUserName(value);
            }
        }

        public string BaseUrl { get; private set; }
    }

    /// <summary>
    /// ActivationLinkId is what ConfirmRegisterModel sends back, together with the codes.
    /// </summary>
    public class RegisterResponseModel
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public Guid ActivationLinkId { get; set; }
    }

    public class SignUpResponseModel : RegisterResponseModel
    {
        public string ProvisionReference { get; set; }
    }

    public class SendPasswordResetLinkForNewDeviceResponseModel
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
