namespace Velvobex.Portable.Models.Security
{
    public class UserAuthenticated
    {
        /// <summary>
        /// A new instance on every read, because callers set Message on it.
        /// </summary>
        public static UserAuthenticated Failure => new UserAuthenticated { Result = AuthenticateResult.Failure };

        public AuthenticateResult Result { get; set; }
        public User User { get; set; }
        public string Message { get; set; }
        public AccountStatus AccountStatus { get; set; }
        public string Notification { get; set; }
        public bool PasswordNeedsChanging { get; set; }
        public int PasswordExpiryInDays { get; set; }

        public bool IsSuccess()
        {
            return Result == AuthenticateResult.Success;
        }

        /// <summary>
        /// A reset or expired password still signs the user in; the login then asks for a new one.
        /// </summary>
        public bool IsFailure()
        {
            return !IsSuccess() && Result != AuthenticateResult.PasswordReset && Result != AuthenticateResult.PasswordExpired;
        }
    }

    public class UserAuthenticatedWithNewDevice
    {
        public UserAuthenticated AuthenticationResult { get; set; }
        public string ProvisionKey { get; set; }
    }
}
