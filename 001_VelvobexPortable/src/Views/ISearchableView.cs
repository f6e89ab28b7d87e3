/*
 * Declares a view that reacts to an activated search query.
 */
namespace Velvobex.Portable.Views
{
    public interface ISearchableView
    {
        void SearchActivated(string queryText);
    }
}
