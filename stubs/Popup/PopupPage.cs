// Stands in for Rg.Plugins.Popup (PopupPage, PopupNavigation): popups shown as modal pages.
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
    }
}

namespace Rg.Plugins.Popup.Services
{
    using Rg.Plugins.Popup.Pages;

    public class PopupNavigation
    {
        public static PopupNavigation Instance { get; } = new PopupNavigation();

        public Task PushAsync(PopupPage page, bool animate = true)
        {
            return Application.Current.MainPage.Navigation.PushModalAsync(page, animate);
        }

        public Task PopAsync(bool animate = true)
        {
            return Application.Current.MainPage.Navigation.PopModalAsync(animate);
        }
    }
}
