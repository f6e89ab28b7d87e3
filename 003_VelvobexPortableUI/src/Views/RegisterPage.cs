/*
 * Builds a registration form on top of SplashBasePage, with email, country code and phone number,
 * full name, password and password confirmation, and Register and Cancel buttons underneath.
 * GetContent clears the base grid and gives it three rows. It places the form in the middle row,
 * the buttons in the bottom row and the page's ActivityIndicator over the form, then hands the
 * grid back to the base GetContent. Each field is two-way bound to a binding-context property with
 * the name passed in, and fields and buttons are all disabled while IsWorking is true. Placeholder
 * and button texts are bound to T[...] paths, and the buttons run RegisterCommand and
 * CancelCommand through EventToCommand.
 */
using Xamarin.Forms;
using Velvobex.Portable.UI.Converters;
using Xamarin.Forms.Xaml;
using Velvobex.Portable.UI.Controls;
using Xamarin.Behaviors;

namespace Velvobex.Portable.UI.Views
{
    public class RegisterPage : SplashBasePage
    {
        /// <summary>
        /// Builds a new pair of buttons on each call, with their bindings resolved against the
        /// binding context they inherit.
        /// </summary>
        private static StackLayout GetButtonStack()
        {
            var registerButton = new Button
            {
                HeightRequest = 40,
                WidthRequest = 140,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                CornerRadius = 0,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = Color.White,
                BackgroundColor = (Color)Xamarin.Forms.Application.Current.Resources["ForegroundBrandingColor"],
                Margin = new Thickness(10)
            };
            // Disabled while IsWorking is true, using the inverting converter.
            registerButton.SetBinding(IsEnabledProperty, "IsWorking", converter: new NegatingBooleanConverter());
            // The text comes through the T indexer path and is passed through StringCaseConverter
            // with the argument "U".
            registerButton.SetBinding(Button.TextProperty, "T[RegisterUser_RegisterButton|Register]", converter: new StringCaseConverter("U"));

            var registerCommand = new EventToCommand { EventName = "Clicked" };
            registerCommand.SetBinding(EventToCommand.CommandProperty, "RegisterCommand");
            Interaction.SetBehaviors(registerButton, new BehaviorCollection { registerCommand });
            
            var cancelButton = new Button
            {
                HeightRequest = 40,
                WidthRequest = 140,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                CornerRadius = 0,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = Color.White,
                BackgroundColor = (Color)Xamarin.Forms.Application.Current.Resources["ForegroundBrandingColor"],
            };

            // A click runs the context's CancelCommand, wired the same way as RegisterCommand.
            var cancelCommand = new EventToCommand { EventName = "Clicked" };
            cancelCommand.SetBinding(EventToCommand.CommandProperty, "CancelCommand");
            Interaction.SetBehaviors(cancelButton, new BehaviorCollection { cancelCommand });

            cancelButton.SetBinding(Button.TextProperty, "T[Global_Cancel|Cancel]", converter: new StringCaseConverter("U"));
            cancelButton.SetBinding(IsEnabledProperty, "IsWorking", converter: new NegatingBooleanConverter());

            // Register and Cancel sit side by side, 20 units apart, centred in the bottom row.
            var buttonStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 20,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    registerButton,
                    cancelButton
                }
            };

            return buttonStack;
        }

        protected override View GetContent(View layout)
        {
            // The entries are stacked 15 units apart and centred vertically within their row.
            var formStack = new StackLayout
            {
                Padding = 8,
                Spacing = 15,
                VerticalOptions = LayoutOptions.Center
            };

            // Country code and number share one centred row, 110 plus 200 units wide with 10 units
            // between them.
            var phoneRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 10
            };

            // At most 3 characters; numeric, so GetEntry builds a NumericEntry.
            phoneRow.Children.Add(
                GetEntry("T[RegisterUser_PhoneNumberCountryCodeEntryPlaceholder|int code]",
                "PhoneNumberCountryCode",
                width: 110,
                maxLength: 3,
                numeric: true));

            // At most 11 characters, also built as a NumericEntry.
            phoneRow.Children.Add(
                GetEntry("T[RegisterUser_PhoneNumberEntryPlaceholder|mobile number]",
                "PhoneNumber",
                width: 200,
                maxLength: 11,
                numeric: true));

            // The order of the form, top to bottom, is email, the phone row, full name, password
            // and password confirmation.
            formStack.Children.Add(
                GetEntry("T[RegisterUser_EmailEntryPlaceholder|email]",
                "Email",
                width: 320,
                maxLength: 100,
                numeric: false,
                keyboard: Keyboard.Email));

            formStack.Children.Add(phoneRow);

            formStack.Children.Add(GetEntry("T[RegisterUser_FullNameEntryPlaceholder|full name]",
                "FullName",
                width: 320,
                maxLength: 100,
                numeric: false));

            // IsPassword masks the input; the confirmation is bound to its own property,
            // PasswordConfirm.
            formStack.Children.Add(
                GetEntry("T[RegisterUser_PasswordEntryPlaceholder|password]",
                "Password",
                width: 320,
                isPassword: true,
                maxLength: 100,
                numeric: false));

            formStack.Children.Add(
                GetEntry("T[RegisterUser_PasswordConfirmEntryPlaceholder|confirm password]",
                "PasswordConfirm",
                width: 320,
                isPassword: true,
                maxLength: 100,
                numeric: false));


            // This is a bit dirty, but hey
            var grid = layout as Grid;
            // The layout must be a Grid, or the as-cast yields null and Clear throws; clearing
            // removes whatever the base class had placed there.
            grid.Children.Clear();
            // Two equal star rows over a fixed 70-unit button row; row 0 is left empty, so the
            // form fills the lower half of the space above the buttons.
            grid.RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = new GridLength(70) }
            };

            if (Device.RuntimePlatform == Device.iOS)
            {
                // Content does not expand in height. iOS hack
                grid.Children.Add(new ScrollView
                {
                    Content = formStack
                }, 0, 1);
            }
            else
            {
                // Other platforms add the stack directly, with no scrolling.
                grid.Children.Add(formStack, 0, 1);
            }

            grid.Children.Add(GetButtonStack(), 0, 2);
            // Shares row 1 with the form and is added after it, so it is drawn on top.
            grid.Children.Add(ActivityIndicator, 0, 1);

            // The base class receives the rebuilt grid.
            return base.GetContent(layout);
        }

        /// <summary>
        /// Turns on animated navigation for this page.
        /// </summary>
        public override bool AnimateNavigation => true;

        /// <summary>
        /// Wraps one entry in a grid. A numeric field becomes a NumericEntry with the telephone
        /// keyboard, and any other field becomes an ExtendedEntry with the given keyboard, or
        /// Keyboard.Default when none is given.
        /// </summary>
        private static Grid GetEntry(string placeholderBinding, string propertyName, bool isPassword = false, int width = 320, int maxLength = 100, bool numeric = false, Keyboard keyboard = null)
        {
            var result = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            View entry;

            if (numeric)
            {
                // Numeric fields always get Keyboard.Telephone, whatever keyboard argument is
                // passed.
                entry = 
                    new NumericEntry
                    {
                        WidthRequest = width,
                        TextColor = Color.Black,
                        ClassId = "Light",
                        IsPassword = isPassword,
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.Center,
                        MaxLength = maxLength,
                        Keyboard = Keyboard.Telephone
                    };
            }
            else
            {
                if (keyboard == null)
                {
                    keyboard = Keyboard.Default;
                }

                entry =
                    new ExtendedEntry
                    {
                        WidthRequest = width,
                        TextColor = Color.Black,
                        ClassId = "Light",
                        IsPassword = isPassword,
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.Center,
                        MaxLength = maxLength,
                        Keyboard = keyboard
                    };
            }

            // The same three bindings apply to either control: text two-way to the named property,
            // placeholder one-way to the T[...] path, and enabled as the inverse of IsWorking.
            entry.SetBinding(Entry.TextProperty, propertyName, BindingMode.TwoWay);
            entry.SetBinding(Entry.PlaceholderProperty, placeholderBinding, BindingMode.OneWay);
            entry.SetBinding(IsEnabledProperty, "IsWorking", BindingMode.OneWay, new NegatingBooleanConverter());
            result.Children.Add(entry);

            return result;
        }
    }
}
