/*
 * Declares Failure as 0 and Success as 1, with Complete as an alias equal to Success.
 */
namespace Velvobex.Portable.Models.Security
{
    public enum ChangePasswordResult
    {
        Failure = 0,
        Success = 1,
        Complete = Success
    }
}
