/*
 * Declares showing and hiding named popups under a parent, and side bars that can optionally be
 * sticky.
 */
namespace Velvobex.Portable.UI
{
    public interface IPopupService
    {
        object ShowPopup(object parent, string name);

        void HidePopup(object popup);

        object ShowSideBar(string name);

        object ShowSideBar(string name, bool sticky);

        void HideSideBar(object sideBar);
    }
}
