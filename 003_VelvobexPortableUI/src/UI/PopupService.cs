/*
 * Shows a view built from a named DataTemplate in the current page's resources as a full-size
 * popup on that page's PopupLayout, and hides it again; the side-bar methods go through the same
 * path.
 */
using Velvobex.Portable.Services;
using Velvobex.Portable.UI.Views;
using Xamarin.Forms;
using XLabs.Forms.Controls;

namespace Velvobex.Portable.UI.UI
{
    public class PopupService : IPopupService
    {
        public object ShowPopup(object parent, string name)
        {
            // Returns null and shows nothing when the page has no PopupLayout or no resource with
            // this name.
            if (!(ViewPage.Current.Content is PopupLayout popupLayout)) return null;
            if (ViewPage.Current.Resources == null || !ViewPage.Current.Resources.ContainsKey(name)) return null;

            // Closes any popup already open, so only one is shown at a time.
            if (popupLayout.IsPopupActive)
                popupLayout.DismissPopup(null);

            var resource = (DataTemplate) ViewPage.Current.Resources[name];

            if (resource == null) return null;

            var content = (View) resource.CreateContent();

            if (content == null) return null;

            if (popupLayout.Content == null) return null;

            // Placed at 0,0 and sized to the parent's full width and height.
            popupLayout.ShowPopup(content, Constraint.Constant(0), Constraint.Constant(0), Constraint.RelativeToParent((p) =>
            {
                return p.Width;
            }), Constraint.RelativeToParent((p) =>
            {
                return p.Height;
            }));

            popupLayout.Content.InputTransparent = false;

            // The layout is returned as the handle HidePopup takes back.
            return popupLayout;
        }

        public void HidePopup(object popup)
        {
            // A null handle falls back to the current page's content; the cast throws when that
            // content is not a PopupLayout.
            var page = (PopupLayout) (popup ?? ViewPage.Current.Content);
            page.DismissPopup(null);
        }

        public object ShowSideBar(string name)
        {
            return ShowPopup(null, name);
        }

        public void HideSideBar(object sideBar)
        {
            this.HidePopup(sideBar);
        }

        public object ShowSideBar(string name, bool sticky)
        {
            return ShowPopup(null, name);
        }
    }
}
