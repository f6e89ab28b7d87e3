/*
 * Declares an abstract base whose subclasses map a name to a namespace path.
 */
namespace Velvobex.Portable.UI.Services
{
    public abstract class XamlBaseService
    {
        protected abstract string GetNamespacePath(string name);
    }
}
