/*
 * Lets a view move input focus to a control identified by name.
 */
namespace Velvobex.Portable.UI.Views
{
    public interface IFocusAware
    {
        void SetFocus(string controlName);
    }
}
