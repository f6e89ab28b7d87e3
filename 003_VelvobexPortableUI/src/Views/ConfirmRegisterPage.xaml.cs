/*
 * Fills the grid handed to GetContent with a two-field confirmation form. The form has masked
 * numeric entries bound to CompanyPin and ActivationCode, and Confirm and Cancel buttons whose
 * Clicked events run ConfirmCommand and CancelCommand on the binding context through
 * EventToCommand. Confirm's enabled state comes from AllowRegister. The entries bind IsEnabled to
 * IsWorking through NegatingBooleanConverter. On iOS the fields sit inside a ScrollView, and the
 * page overrides AnimateNavigation to true.
 */
using Autofac;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Model;
using Velvobex.Portable.Services;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Converters;
using Xamarin.Behaviors;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Views
{
    public class ConfirmRegisterPage : SplashBasePage
    {
        /// <summary>
        /// Expects layout to be a Grid; the direct cast throws InvalidCastException otherwise. The
        /// same grid is returned, with the fields in row 1 and the buttons in row 3.
        /// </summary>
        protected override View GetContent(View layout)
        {
            var layoutGrid = (Grid) layout;
            // Both entries come from GetEntry, so they share size, masking and the IsWorking
            // binding; Spacing 40 separates them vertically.
            var registration = new StackLayout
            {
                Padding = 20,
                VerticalOptions = LayoutOptions.Center,
                Spacing = 40,
                Children = {
                    GetEntry("T[RegisterUser_CompanyPinEntryPlaceholder|company PIN]","CompanyPin"),
                    GetEntry("T[RegisterUser_ActivationCodeEntryPlaceholder|activation code]", "ActivationCode")
                }
            };

            var confirmButton = new Button
            {
                HeightRequest = 40,
                WidthRequest = 140,
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                CornerRadius = 0,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = Color.White,
                BackgroundColor = (Color)Application.Current.Resources["ForegroundBrandingColor"],
            };
            // Only AllowRegister decides whether Confirm can be pressed; IsWorking plays no part
            // here.
            confirmButton.SetBinding(Button.IsEnabledProperty, new Binding("AllowRegister"));
            confirmButton.SetBinding(Button.TextProperty, new Binding("T[RegisterUser_ConfirmButton|Confirm]", converter: new StringCaseConverter("U")));
            var confirmCommand = new EventToCommand { EventName = "Clicked" };
            confirmCommand.SetBinding(EventToCommand.CommandProperty, "ConfirmCommand");
            Interaction.SetBehaviors(confirmButton, new BehaviorCollection { confirmCommand });

            var cancelButton = new Button
            {
                HeightRequest = 40,
                WidthRequest = 140,
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                CornerRadius = 0,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = Color.White,
                BackgroundColor = (Color)Application.Current.Resources["ForegroundBrandingColor"],
            };
            // Cancel carries no IsEnabled binding, so it keeps the default enabled state while
            // IsWorking is true, unlike the entries.
            cancelButton.SetBinding(Button.TextProperty, new Binding("T[Global_Cancel|Cancel]", converter: new StringCaseConverter("U")));
            var cancelCommand = new EventToCommand { EventName = "Clicked" };
            cancelCommand.SetBinding(EventToCommand.CommandProperty, "CancelCommand");
            Interaction.SetBehaviors(cancelButton, new BehaviorCollection { cancelCommand });

            var buttons = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center,  Spacing = 20};
            buttons.Children.Add(confirmButton);
            buttons.Children.Add(cancelButton);

            // On iOS the entry stack is wrapped in a ScrollView so it can scroll within row 1;
            // elsewhere it is added directly.
            if (Device.RuntimePlatform == Device.iOS)
            {
                layoutGrid.Children.Add(new ScrollView { Content = registration }, 0, 1);
            }
            else
            {
                layoutGrid.Children.Add(registration, 0, 1);
            }

            layoutGrid.Children.Add(buttons, 0, 3);

            return layoutGrid;
        }

        /// <summary>
        /// Overrides the base property so this page requests animated navigation.
        /// </summary>
        public override bool AnimateNavigation => true;

        /// <summary>
        /// Builds one masked NumericEntry whose Text binds to propertyName and whose placeholder
        /// binds OneWay to the given T indexer path. Unlike the button texts, the placeholder
        /// passes through no StringCaseConverter.
        /// </summary>
        static Entry GetEntry(string placeholder, string propertyName)
        {
            var entry = new NumericEntry()
            {
                WidthRequest = 300,
                TextColor = Color.Black,
                ClassId = "Light",
                IsPassword = true,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            // No mode is given, so Entry.Text's default TwoWay mode applies and the typed value
            // flows back to the named property.
            entry.SetBinding(Entry.TextProperty, propertyName);
            entry.SetBinding(Entry.PlaceholderProperty, placeholder, BindingMode.OneWay);
            entry.SetBinding(Entry.IsEnabledProperty, new Binding("IsWorking", mode: BindingMode.OneWay, converter: new NegatingBooleanConverter()));
            return entry;
        }
    }
}
