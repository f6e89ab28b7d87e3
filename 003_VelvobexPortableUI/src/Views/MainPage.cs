/*
 * Shows a centred "Please wait ..." label in row 1 of the LayoutGrid inherited from
 * SplashBasePage, with no bindings or other logic.
 */
namespace Velvobex.Portable.UI.Views
{
    using Xamarin.Forms;

    public class MainPage : SplashBasePage
    {
        public MainPage()
        {
            var pleaseWait = new Label
            {
                Text = "Please wait ...",
                TextColor = Color.Black,
                FontSize = 18,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };

            LayoutGrid.Children.Add(pleaseWait, 0, 1);
        }
    }
}
