/*
 * Lists the five comparisons a filter can apply to a value.
 */
namespace Velvobex.Portable.Database
{
    public enum FilterOperator
    {
        IsEqualTo,
        StartsWith,
        EndsWith,
        Contains,
        DoesNotContain
    }
}
