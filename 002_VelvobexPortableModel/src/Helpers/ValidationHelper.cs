/*
 * Checks a password and its confirmation in a fixed order: present, matching, at least 8
 * characters, not trivial. It returns the translated message of the first rule that fails, or null
 * when all pass.
 */
using System;
using Velvobex.Portable.Model.ViewModel;

namespace Velvobex.Portable.Model.Helpers
{
    public static class ValidationHelper
    {
        public static string ValidatePassword(string password, string passwordConfirm, TranslationModel T)
        {
            if (String.IsNullOrWhiteSpace(password))
            {
                return T["RegisterUser_PasswordRequiredValidationMessage|Please enter password"];
            }
            if (password != passwordConfirm)
            {
                return T["RegisterUser_PasswordsDontMatchValidationMessage|Passwords don't match"];
            }
            if (password.Length < 8)
            {
                return T["RegisterUser_PasswordLengthValidationMessage|Password is required to be at least 8 characters"];
            }
            // Rejects passwords that begin with "password" in any case under the current culture,
            // and passwords made of one repeated character such as "aaaaaaaa"; password[0] exists
            // because the length is at least 8 here.
            if (password.IndexOf("password", StringComparison.CurrentCultureIgnoreCase) == 0 || password == new string(password[0], password.Length))
            {
                return T["RegisterUser_PasswordComplexityValidationMessage|Seriously? This password can be guessed by a child"];
            }

            return null;
        }
    }
}
