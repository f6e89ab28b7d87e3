/*
 * Result and request types for password changes: BaseResult starts with an empty list of key/value
 * validation errors, ChangePassword adds an outcome, and ChangePasswordRequest carries the three
 * password fields.
 */
using System.Collections.Generic;

namespace Velvobex.Portable.Models.Security
{
    public class BaseResult
    {
        public List<KeyValuePair<string, string>> ValidationErrors { get; set; } = new List<KeyValuePair<string, string>>();
    }

    public class ChangePassword : BaseResult
    {
        public ChangePasswordResult Result { get; set; }
    }

    public class ChangePasswordRequest
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
        public string PasswordConfirmation { get; set; }
    }
}
