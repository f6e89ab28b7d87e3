/*
 * Filter operators and group combinators for sync filters; both enums start at 1, so a default
 * value of 0 matches no member.
 */
namespace Velvobex.Portable.Synchronization
{
    public enum SyncFilterGroupOperator
    {
        And = 1,

        Or = 2
    }

    public enum SyncFilterOperator
    {
        Equal = 1,
        GreaterThan = 2,
        LessThan = 3,
        GreaterThanEqual = 4,
        LessThanEqual = 5,
        NotEqual = 6,
        Is = 7,
        Like = 8
    }
}
