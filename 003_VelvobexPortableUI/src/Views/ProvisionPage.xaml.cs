/*
 * Builds the provisioning screen in code on top of the base page's LayoutGrid: an entry for the
 * provision reference with a scan button beside it, and a PROVISION button below. State comes from
 * bindings to the ProvisionViewModel's members. The entry is two-way bound to ProvisionReference.
 * The entry's enabled state and the scan button's visibility are both the inverse of
 * ProvisionReferenceSupplied, so a supplied reference can't be edited or rescanned. Clicks reach
 * the view model's commands through EventToCommand behaviours, not click handlers, and GetContent
 * wraps the base layout in a ViewPageLayout.
 */
using Xamarin.Forms;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Converters;
using Xamarin.Forms.Xaml;
using Xamarin.Behaviors;

namespace Velvobex.Portable.UI.Views
{
    public class ProvisionPage : SplashBasePage
    {
        public ProvisionPage()
            : base()
        {
            // Column widths are a 50-unit left gutter, a star column for the entry and a 64-unit
            // column for the scan button; only the first of the two star rows is filled.
            var referenceGrid = new Grid
            {
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                },
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = new GridLength(50) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(64) }
                }
            };

            // On phones the placeholder uses the shorter text.
            var referenceEntry = new Entry
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = Color.Black,
                ClassId = "Light",

                Placeholder = Device.Idiom == TargetIdiom.Phone ? "Provision Reference" : "Enter Provision Reference",
                Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeSentence)
            };
            referenceEntry.SetBinding(Entry.TextProperty, nameof(Model.ViewModel.ProvisionViewModel.ProvisionReference), BindingMode.TwoWay);
            // NegatingBooleanConverter inverts the flag, so the entry is enabled only while no
            // reference has been supplied.
            referenceEntry.SetBinding(IsEnabledProperty, nameof(Model.ViewModel.ProvisionViewModel.ProvisionReferenceSupplied), BindingMode.OneWay, new NegatingBooleanConverter());

            // The text is one character parsed from the hex code and drawn in the icomoon font;
            // the ForegroundBrandingColor key must exist in the application resources, or the
            // indexer lookup throws.
            var scanButton = new Button
            {
                FontFamily = "icomoon",
                Text = ((char)int.Parse("f02a", System.Globalization.NumberStyles.AllowHexSpecifier)).ToString(),
                BackgroundColor = (Color)Application.Current.Resources["ForegroundBrandingColor"],
                TextColor = Color.White,
                FontSize = 18,
                WidthRequest = 48,
                HeightRequest = 36,
                CornerRadius = 0,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center
            };
            scanButton.SetBinding(IsVisibleProperty, nameof(Model.ViewModel.ProvisionViewModel.ProvisionReferenceSupplied), BindingMode.OneWay, new NegatingBooleanConverter());

            // Runs the bound ScanClickedCommand each time the button raises Clicked.
            var scanCommand = new EventToCommand { EventName = "Clicked" };
            scanCommand.SetBinding(EventToCommand.CommandProperty, nameof(Model.ViewModel.ProvisionViewModel.ScanClickedCommand));
            Interaction.SetBehaviors(scanButton, new BehaviorCollection { scanCommand });

            referenceGrid.Children.Add(referenceEntry, 1, 0);
            referenceGrid.Children.Add(scanButton, 2, 0);

            // Placed in column 0 and spans rows 1 and 2 of the base grid, because the bottom bound
            // 3 is exclusive.
            LayoutGrid.Children.Add(
                new ScrollView
                {
                    Content = referenceGrid
                }, 0, 1, 1, 3);

            var provisionButton = new Button
            {
                Text = "PROVISION",
                BackgroundColor = (Color)Application.Current.Resources["ForegroundBrandingColor"],
                TextColor = Color.White,
                WidthRequest = 200,
                HeightRequest = 40,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                CornerRadius = 0
            };
            // Disabled while IsWorking is true, so it can't be clicked again while a request is
            // running.
            provisionButton.SetBinding(IsEnabledProperty, nameof(Model.ViewModel.ProvisionViewModel.IsWorking), BindingMode.OneWay, new NegatingBooleanConverter());

            var provisionCommand = new EventToCommand { EventName = "Clicked" };
            provisionCommand.SetBinding(EventToCommand.CommandProperty, nameof(Model.ViewModel.ProvisionViewModel.ProvisionClickCommand));
            Interaction.SetBehaviors(provisionButton, new BehaviorCollection { provisionCommand });

            // Column 0, row 3, directly below the scrolling reference area.
            LayoutGrid.Children.Add(provisionButton, 0, 3);
        }

        /// <summary>
        /// Wraps the layout supplied by the base class in a ViewPageLayout without changing it.
        /// </summary>
        protected override View GetContent(View layout)
        {
            return new ViewPageLayout
            {
                Content = layout
            };
        }
    }
}
