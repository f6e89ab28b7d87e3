/*
 * Carries the credentials for signing in on a new device; assigning UserName splits the entered
 * text through EnvironmentUrlHelper into the stored user name and BaseUrl.
 */
using Velvobex.Portable.Helpers;

namespace Velvobex.Portable.Models
{
    public class AuthenticateWithNewDeviceRequestModel : IEnvironmentAwareRequest
    {
        public string Password { get; set; }

        public string BaseUrl { get; set; }

        private string _userName;

        public string UserName
        {
            get { return _userName; }
            set
            {
                // BaseUrl is overwritten on every UserName assignment, so any BaseUrl set before
                // UserName is lost.
                BaseUrl = EnvironmentUrlHelper.GetBaseUrl(value);
                _userName = EnvironmentUrlHelper.GetUserName(value);
            }
        }
    }
}
