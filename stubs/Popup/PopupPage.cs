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

        public async Task PushAsync(PopupPage page, bool animate = true)
        {
            await Application.Current.MainPage.Navigation.PushModalAsync(page, animate);
            page.SendAppearing();
        }

        /// <summary>As the popup library does, the page closed hears that it disappears (a page that appeared).</summary>
        public async Task PopAsync(bool animate = true)
        {
            var page = await Application.Current.MainPage.Navigation.PopModalAsync(animate);
            page?.SendDisappearing();
        }
    }
}
