/*
 * Builds a sync splash screen on top of SplashBasePage, showing either a "Please wait ..." label
 * or a progress panel in the same cell of the inherited LayoutGrid. The binding context's
 * SyncInProgress property decides which one is visible. SyncLabel, SyncProgressPercentage,
 * SyncPercentLabel and SyncMessage supply the panel's texts. The constructor also removes the
 * IsVisible binding from the inherited ActivityIndicator.
 */
using Velvobex.Portable.UI.Converters;
using Velvobex.Portable.UI.Services;
using Velvobex.Portable.Views;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Views
{
    public class InitialSyncPage : SplashBasePage
    {
        public InitialSyncPage()
        {
            var firstTimeLabel = new Label
            {
                Text = "Please wait ...",
                TextColor = Color.Black,
                FontSize = 18,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            // Bound to SyncInProgress through NegatingBooleanConverter, unlike the progress panel,
            // which binds the same property directly; the two are meant to take turns in one grid
            // cell.
            firstTimeLabel.SetBinding(VisualElement.IsVisibleProperty, "SyncInProgress", mode: BindingMode.OneWay, converter: new NegatingBooleanConverter());

            var syncLabel = new Label
            {
                TextColor = Color.Black,
                FontSize = 18
            };
            syncLabel.SetBinding(Label.TextProperty, "SyncLabel", BindingMode.Default);

            var syncValueLabel = new Label
            {
                TextColor = Color.Black,
                FontSize = 18
            };
            syncValueLabel.SetBinding(Label.TextProperty, "SyncProgressPercentage", BindingMode.Default);

            var progressLabel = new Label
            {
                TextColor = Color.Black,
                FontSize = 18
            };
            progressLabel.SetBinding(Label.TextProperty, "SyncPercentLabel", BindingMode.Default);

            // The three labels sit side by side on one centred line, so the caption, the
            // percentage value and its suffix read as a single phrase.
            var progressStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { syncLabel, syncValueLabel, progressLabel },
                HorizontalOptions = LayoutOptions.Center,
            };

            var progressMessageLabel = new Label
            {
                TextColor = Color.FromHex("#777777"),
                FontSize = 12,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Start,
            };
            // The message label repeats the SyncInProgress binding of its parent panel, so it is
            // hidden even if the panel's own visibility were changed.
            progressMessageLabel.SetBinding(VisualElement.IsVisibleProperty, "SyncInProgress", BindingMode.Default);
            progressMessageLabel.SetBinding(Label.TextProperty, "SyncMessage", BindingMode.Default);

            var syncProgressPanel = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Children = { progressStackLayout, progressMessageLabel },
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            syncProgressPanel.SetBinding(VisualElement.IsVisibleProperty, "SyncInProgress", BindingMode.Default);
            // Both elements go into column 0, row 1, so they overlap, and only their visibility
            // bindings keep them from showing at once.
            LayoutGrid.Children.Add(firstTimeLabel, 0, 1);
            LayoutGrid.Children.Add(syncProgressPanel, 0, 1);

            // RemoveBinding detaches the base page's visibility binding but keeps the indicator's
            // current IsVisible value, so SyncInProgress no longer drives it.
            ActivityIndicator.RemoveBinding(VisualElement.IsVisibleProperty);
        }
    }
}
