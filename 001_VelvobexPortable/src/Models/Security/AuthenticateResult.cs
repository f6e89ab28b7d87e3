/*
 * Declares authentication outcomes numbered 0 to 9, followed by four aliases that reuse existing
 * values. For example, TwoFactorCodeRequired and CodeRequired are both 8, so they cannot be told
 * apart at run time.
 */
namespace Velvobex.Portable.Models.Security
{
    public enum AuthenticateResult
    {
        Failure = 0,
        Success = 1,
        PasswordReset = 2,
        PasswordExpired = 3,
        InvalidPasswordAttemptsExceeded = 4,
        Disabled = 5,
        AccountExpired = 6,
        ActivationPending = 7,
        CodeRequired = 8,
        CodeInvalid = 9,
        PasswordResetByAdmin = PasswordReset,
        UserAccountNotActivated = ActivationPending,
        TwoFactorCodeRequired = CodeRequired,
        IncorrectTwoFactorCode = CodeInvalid
    }
}
