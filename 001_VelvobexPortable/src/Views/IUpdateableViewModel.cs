/*
 * Declares a view model that exposes its selected entity as an object.
 */
using Velvobex.Portable.Database;
namespace Velvobex.Portable.Views
{
    public interface IUpdateableViewModel
    {
        object SelectedEntity { get; }
    }
}
