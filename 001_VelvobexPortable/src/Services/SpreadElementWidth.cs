/*
 * Chooses which elements share width: none, all, or all except the first.
 */
namespace Velvobex.Portable.Services
{
    public enum SpreadElementWidth
    {
        None,
        All,
        AllButFirst
    }
}
