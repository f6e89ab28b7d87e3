/*
 * Builds the sign-up form in code on top of the splash layout. The base constructor calls
 * GetContent, which puts a scrolling column of entry cells and a terms row in grid rows 1–2, and
 * the sign-up and cancel buttons in row 3. Every control binds by property path to the page's
 * binding context. Entries and buttons are disabled while IsWorking is true, and clicks reach
 * bound commands through EventToCommand behaviors. Each entry is recorded under its view-model
 * property name so SetFocus can later move focus to it.
 */
namespace Velvobex.Portable.UI.Views
{
    using System.Collections.Generic;
    using Model.ViewModel;
    using Velvobex.Portable.UI.Converters;
    using Velvobex.Portable.UI.Controls;
    using Xamarin.Behaviors;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    public class SignUpPage : SplashBasePage, IFocusAware
    {

        /// <summary>
        /// Nothing is built here: the whole layout is created during the base constructor through
        /// the GetContent override.
        /// </summary>
        public SignUpPage()
        {
        }

        /// <summary>
        /// Overrides the base's false, so this page animates navigation.
        /// </summary>
        public override bool AnimateNavigation => true;

        /// <summary>
        /// Returns two fixed-size buttons side by side, each firing a bound command when clicked.
        /// </summary>
        private static StackLayout GetButtonStack()
        {
            var signUpButton = new Button
            {
                HeightRequest = 40,
                WidthRequest = 140,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                CornerRadius = 0,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = Color.White,
                BackgroundColor = (Color)Application.Current.Resources["ForegroundBrandingColor"],
                Margin = new Thickness(10)
            };

            //show the sign up button only on the first page
            signUpButton.SetBinding(IsVisibleProperty, "ShowSignUp");
            // NegatingBooleanConverter inverts IsWorking, so the button is disabled while the view
            // model reports work in progress.
            signUpButton.SetBinding(IsEnabledProperty, "IsWorking", converter: new NegatingBooleanConverter());
            // The path indexes the context's T property with the whole bracketed string as key,
            // and the result passes through a StringCaseConverter built with "U".
            signUpButton.SetBinding(Button.TextProperty, "T[RegisterUser_SignUpButton|Sign Up]", converter: new StringCaseConverter("U"));
            // Turns the Clicked event into a call of whatever command the behavior's
            // CommandProperty is bound to.
            var signUpCommand = new EventToCommand
            {
                EventName = nameof(signUpButton.Clicked)
            };
            signUpCommand.SetBinding(EventToCommand.CommandProperty, "SignUpCommand");
            Interaction.SetBehaviors(signUpButton, new BehaviorCollection
            {
                signUpCommand
            });

            // Same look as the sign-up button but with no margin and no ShowSignUp binding, so it
            // shows whatever the binding context says.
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
                BackgroundColor = (Color)Application.Current.Resources["ForegroundBrandingColor"]
            };

            var cancelCommand = new EventToCommand
            {
                EventName = nameof(cancelButton.Clicked)
            };
            cancelCommand.SetBinding(EventToCommand.CommandProperty, "CancelCommand");
            Interaction.SetBehaviors(cancelButton, new BehaviorCollection 
            { 
                cancelCommand
            });

            cancelButton.SetBinding(Button.TextProperty, "T[Global_Cancel|Cancel]", converter: new StringCaseConverter("U"));
            cancelButton.SetBinding(IsEnabledProperty, "IsWorking", converter: new NegatingBooleanConverter());

            var buttonStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 20,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };

            buttonStack.Children.Add(signUpButton);
            buttonStack.Children.Add(cancelButton);
            return buttonStack;
        }

        /// <summary>
        /// Runs inside the base constructor, before this class's constructor body. _controlNameMap
        /// is already usable here because C# runs field initializers before the base constructor.
        /// </summary>
        protected override View GetContent(View layout)
        {

            // Entries sit 5 units apart on Android and 30 elsewhere.
            var entryStack = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Spacing = Device.RuntimePlatform == Device.Android ? 5 : 30
            };
            // The order of these calls is the top-to-bottom order on screen, and each property
            // name becomes the SetFocus key for its entry.
            entryStack.Children.Add(GetEntryCell(nameof(SignUpViewModel.FullName), "full name *", false));
            entryStack.Children.Add(GetEntryCell(nameof(SignUpViewModel.CompanyName), "company name *", false));
            entryStack.Children.Add(GetEntryCell(nameof(SignUpViewModel.Email), "email address *", false, Keyboard.Email));
            entryStack.Children.Add(GetEntryCell(nameof(SignUpViewModel.PhoneNumber), "telephone", false, Keyboard.Telephone ));
            entryStack.Children.Add(GetEntryCell(nameof(SignUpViewModel.Password), "password *", true));
            entryStack.Children.Add(GetEntryCell(nameof(SignUpViewModel.ConfirmPassword), "confirm password *", true));

            entryStack.Children.Add(GetTermsStack());

            // Assumes the base passes its Grid; any other View would make this cast throw
            // InvalidCastException.
            var grid = (Grid)layout;

            var scroll = new ScrollView { Content = entryStack };
            // Column 0, rows 1 and 2 (bottom index 3 is exclusive), the same cells as the base's
            // activity indicator in row 2.
            grid.Children.Add(scroll, 0, 1, 1, 3);
            
            // Row 3 is the base grid's bottom 2-star row.
            grid.Children.Add(GetButtonStack(),0, 3);

            // The base returns the layout unchanged, so the filled grid becomes the page content.
            return base.GetContent(layout);
        }

        /// <summary>
        /// Lays out the terms row: a label, a link-styled button that runs ShowTermsCommand, and a
        /// switch.
        /// </summary>
        private static Grid GetTermsStack()
        {
            var termsButton = new Button
            {
                VerticalOptions = LayoutOptions.Center,
                Text = "terms and conditions",
                TextColor = Color.FromHex("#0077CC"),
                BackgroundColor = Color.Transparent,
                FontSize = 14,
                Margin = 0
            };

            var showTermsCommand = new EventToCommand
            {
                EventName = nameof(termsButton.Clicked)
            };
            showTermsCommand.SetBinding(EventToCommand.CommandProperty, "ShowTermsCommand");
            Interaction.SetBehaviors(termsButton, new BehaviorCollection {
                showTermsCommand
            });


            var accepted = new Switch
            {
                VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.End
            };
            
            // TwoWay, so toggling the switch writes TermsAccepted back to the binding context.
            accepted.SetBinding(Switch.IsToggledProperty, "TermsAccepted", BindingMode.TwoWay);

            // Two Auto columns hug the label and button; the star column takes the rest of the
            // 300-wide row, and the switch is pushed to its end.
            var termsStack = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto},
                    new ColumnDefinition { Width = GridLength.Auto},
                    new ColumnDefinition { Width = GridLength.Star}
                },
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = 300,
                ColumnSpacing = 0
            };

            // Add without a position places the label at column 0, row 0.
            termsStack.Children.Add(new Label{ Text = Device.RuntimePlatform == Device.Android ? "ACCEPT" : "accept", FontSize = 14,  VerticalOptions = LayoutOptions.Center});
            termsStack.Children.Add(termsButton,1,0);
            termsStack.Children.Add(accepted,2,0);
            return termsStack;
        }

        /// <summary>
        /// Maps a view-model property name to the entry bound to it; filled by GetEntryCell and
        /// read by SetFocus.
        /// </summary>
        readonly IDictionary<string, ExtendedEntry> _controlNameMap  = new Dictionary<string, ExtendedEntry>();

        /// <summary>
        /// Returns an entry with a status label beneath it. A null keyboard falls back to
        /// Keyboard.Default.
        /// </summary>
        private StackLayout GetEntryCell(string propertyName, string title, bool isPassword, Keyboard keyboard = null)
        {
            var entry = new ExtendedEntry
            {
                WidthRequest = 300,
                TextColor = Color.Black,
                ClassId = "Light",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                MaxLength = 100,
                Placeholder = title,
                Margin = new Thickness(0),
                IsPassword = isPassword,
                Keyboard = keyboard ?? Keyboard.Default
            };


            entry.SetBinding(Entry.TextProperty, propertyName, BindingMode.TwoWay);

            // Entries are read-only while IsWorking is true.
            entry.SetBinding(IsEnabledProperty, "IsWorking", BindingMode.OneWay, new NegatingBooleanConverter());

            var entryPlaceholderLabel = new Label { Margin = new Thickness(3, 0) };

            // The label's paths are built from the property name; for Email it binds
            // EmailPlaceholderColour (a string turned into a Color) and EmailPlaceholder.
            entryPlaceholderLabel.SetBinding(Label.TextColorProperty, $"{propertyName}PlaceholderColour",
                converter: new StringToColorConverter());
            entryPlaceholderLabel.SetBinding(Label.TextProperty, $"{propertyName}Placeholder");

            // Dictionary.Add throws on a duplicate key, so each property name can be used for only
            // one entry.
            _controlNameMap.Add(propertyName, entry);
            
            var layout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 0
            };
            layout.Children.Add(entry);
            layout.Children.Add(entryPlaceholderLabel);
            return layout;
        }


        /// <summary>
        /// Names with no registered entry are ignored rather than throwing.
        /// </summary>
        public void SetFocus(string controlName)
        {
            if (_controlNameMap.TryGetValue(controlName, out var entry))
            {
                entry.Focus();
            }
        }
    }
}
