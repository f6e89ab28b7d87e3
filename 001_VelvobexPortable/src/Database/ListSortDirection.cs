/*
 * Declares two sort directions; Ascending is 0, so it is also the enum's default value.
 */
namespace Velvobex.Portable.Database
{
    public enum ListSortDirection
    {
        Ascending = 0,
        Descending = 1
    }
}
