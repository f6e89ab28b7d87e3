/*
 * Builds a sign-in screen entirely in code, binding every input and button by property name to
 * view-model members such as UserName, Password, Code, RememberMe and several commands. The
 * constructor places the entry fields in a four-row grid. It then builds the buttons through
 * BuildInnerButtonStack and BuildOuterButtonStack and adds both to LayoutGrid, inherited from
 * SplashBasePage. The outer button stack is kept in a field because OnSizeAllocated switches its
 * orientation as the page's proportions change. Most controls follow one rule: they are disabled
 * while IsWorking is true, through a negating converter.
 */
using Velvobex.Portable.UI.Converters;
using Velvobex.Portable.Model.ViewModel;
using Xamarin.Behaviors;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Views
{
    public class LoginPage : SplashBasePage
    {
        /// <summary>
        /// Assigned in the constructor and kept so OnSizeAllocated can change its orientation
        /// later.
        /// </summary>
        private readonly StackLayout _outerButtonStack;

        public LoginPage()
        {
            var userNameEntry = new Entry
            {
                WidthRequest = 300,
                TextColor = Color.Black,
                ClassId = "Light",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            // The negating converter turns a true ForceOidcLogin into false for IsVisible, so this
            // field is hidden when that login mode is forced; the password entry and remember-me
            // switch start with the same binding.
            userNameEntry.SetBinding(IsVisibleProperty, nameof(LoginViewModel.ForceOidcLogin), mode: BindingMode.OneWay, converter: new NegatingBooleanConverter());
            // The path "T[...]" is an indexer path: it reads property T of the binding source with
            // the whole bracketed text as the key, and the result is passed through
            // StringCaseConverter with "L".
            userNameEntry.SetBinding(Entry.PlaceholderProperty, "T[SignIn_UserNamePlaceholder|User Name]", converter: new StringCaseConverter("L"));
            // Entry.Text binds two-way by default, so typed text flows back into UserName without
            // an explicit mode.
            userNameEntry.SetBinding(Entry.TextProperty, nameof(LoginViewModel.UserName));
            userNameEntry.SetBinding(IsEnabledProperty, nameof(BaseViewModel.IsWorking), converter: new NegatingBooleanConverter());


            var passwordentry = new Entry { WidthRequest = 300, 
                TextColor = Color.Black, 
                ClassId = "Light", 
                IsPassword = true, 
                VerticalOptions = LayoutOptions.Center, 
                HorizontalOptions = LayoutOptions.Center };
            passwordentry.SetBinding(IsVisibleProperty, nameof(LoginViewModel.ForceOidcLogin), mode: BindingMode.OneWay, converter: new NegatingBooleanConverter());
            passwordentry.SetBinding(Entry.PlaceholderProperty, "T[SignIn_PasswordPlaceholder|Password]", converter: new StringCaseConverter("L"));
            passwordentry.SetBinding(Entry.TextProperty, nameof(LoginViewModel.Password));
            passwordentry.SetBinding(IsEnabledProperty, nameof(BaseViewModel.IsWorking), converter: new NegatingBooleanConverter());


            var codeEntry = new Entry {
                WidthRequest = 300,
                TextColor = Color.Black,
                ClassId = "Light",
                IsPassword = false,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center };
            // Unlike the user name and password fields, visibility here depends only on
            // CodeRequired, with no converter and no link to ForceOidcLogin.
            codeEntry.SetBinding(IsVisibleProperty, nameof(LoginViewModel.CodeRequired) );
            codeEntry.SetBinding(Entry.PlaceholderProperty, "T[SignIn_CodePlaceholder|Code]", converter: new StringCaseConverter("L"));
            codeEntry.SetBinding(Entry.TextProperty, nameof(LoginViewModel.Code));
            codeEntry.SetBinding(IsEnabledProperty, nameof(BaseViewModel.IsWorking), converter: new NegatingBooleanConverter());


            var rememberMeSwitch = new Switch(){ VerticalOptions = LayoutOptions.Center, };
            rememberMeSwitch.SetBinding(IsVisibleProperty, nameof(LoginViewModel.ForceOidcLogin), mode: BindingMode.OneWay, converter: new NegatingBooleanConverter());
            rememberMeSwitch.SetBinding(Switch.IsToggledProperty, nameof(LoginViewModel.RememberMe));

            var rememberMeLabel = new Label { VerticalOptions = LayoutOptions.Center, TextColor = Color.Black, FontSize = 16 };
            rememberMeLabel.SetBinding(Label.TextProperty, "T[SignIn_KeepLoggedInLabel|Keep me logged in]");
            rememberMeLabel.SetBinding(IsVisibleProperty, nameof(LoginViewModel.KeepLoggedInEnabled));

            // Even when the view model is not busy, the switch can still be hidden by the
            // visibility binding below.
            rememberMeSwitch.SetBinding(IsEnabledProperty, nameof(BaseViewModel.IsWorking), converter: new NegatingBooleanConverter());
            // A bindable property holds one binding at a time, so this replaces the ForceOidcLogin
            // binding set earlier on the same property; the switch's visibility follows
            // KeepLoggedInEnabled, as its label's does.
            rememberMeSwitch.SetBinding(IsVisibleProperty, nameof(LoginViewModel.KeepLoggedInEnabled));
            var rememberMeLayout = new StackLayout { 
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Center,
                Spacing    = 20};
            rememberMeLayout.Children.Add(rememberMeLabel);
            rememberMeLayout.Children.Add(rememberMeSwitch);

            // Rows 0, 1 and 3 share the leftover height equally, while row 2 is Auto and sized to
            // the code entry. The fixed 60-unit outer columns hold nothing and only pad the centre
            // column, where every control goes. Row spacing is 30 on iOS and 5 elsewhere.
            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition{ Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition{ Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition{ Height = new GridLength(1, GridUnitType.Auto) },
                    new RowDefinition{ Height = new GridLength(1, GridUnitType.Star) }
                },
                ColumnDefinitions = 
                { 
                    new ColumnDefinition { Width = 60 }, // only for alignment
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = 60 },  // only for alignment
                },
                VerticalOptions = LayoutOptions.Center,
                RowSpacing = Device.RuntimePlatform == Device.iOS ? 30 : 5
            };

            // Children.Add(view, left, top) takes the column first: here column 1, row 0.
            grid.Children.Add(userNameEntry, 1, 0);
            grid.Children.Add(passwordentry, 1, 1);
            grid.Children.Add(codeEntry, 1, 2);
            grid.Children.Add(rememberMeLayout, 1, 3);

            var innerButtonStack = BuildInnerButtonStack();
            _outerButtonStack = BuildOuterButtonStack(innerButtonStack);

            // Add(view, left, right, top, bottom) with 0, 1, 1, 3 covers column 0 only and rows 1
            // and 2. On iOS the form sits inside a ScrollView so it can scroll when space runs
            // short; elsewhere the grid is added directly.
            if (Device.RuntimePlatform == Device.iOS)
            {
                LayoutGrid.Children.Add(new ScrollView { Content = grid }, 0, 1, 1, 3);
            }
            else
            {
                LayoutGrid.Children.Add(grid, 0, 1, 1, 3);
            }


            // Column 0, row 3 places the buttons below the form area spanning rows 1 and 2.
            LayoutGrid.Children.Add(_outerButtonStack, 0, 3);
        }

        /// <summary>
        /// Lays out the sign-in, register and sign-up buttons side by side with identical styling.
        /// Each button sends Clicked to a view-model command through an EventToCommand behavior,
        /// not through Button.Command.
        /// </summary>
        private static StackLayout BuildInnerButtonStack()
        {
            var stack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 15
            };

            // The branding colour is read from application resources by key and cast to Color, so
            // the key must exist and hold a Color.
            var signInButton = new Button
            {
                HeightRequest = 40,
                WidthRequest = 140,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                CornerRadius = 0,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.White,
                BackgroundColor = (Color)Application.Current.Resources["ForegroundBrandingColor"]
            };
            // The label comes from the view model's SignInLabel, not from a T[...] key like the
            // other buttons.
            signInButton.SetBinding(Button.TextProperty, nameof(LoginViewModel.SignInLabel), converter: new StringCaseConverter("U"));
            // Sign-in has no IsWorking binding; AllowLogin alone decides whether it can be
            // pressed.
            signInButton.SetBinding(IsEnabledProperty, nameof(LoginViewModel.AllowLogin));
            var signInCommand = new EventToCommand
            {
                EventName = nameof(Button.Clicked)
            };
            signInCommand.SetBinding(EventToCommand.CommandProperty, nameof(LoginViewModel.AuthenticateCommand));
            // Attaching the collection is what activates the EventToCommand; without it the
            // Clicked event runs nothing.
            Interaction.SetBehaviors(signInButton, new BehaviorCollection { signInCommand });

            var registerButton = new Button
            {
                HeightRequest = 40,
                WidthRequest = 140,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                CornerRadius = 0,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.White,
                BackgroundColor = (Color)Application.Current.Resources["ForegroundBrandingColor"]
            };
            // Register and sign-up are disabled while the view model is busy and shown only when
            // their respective enable flags are true.
            registerButton.SetBinding(IsEnabledProperty, nameof(BaseViewModel.IsWorking), converter: new NegatingBooleanConverter());
            registerButton.SetBinding(IsVisibleProperty, nameof(LoginViewModel.RegistrationEnabled));
            registerButton.SetBinding(Button.TextProperty, "T[RegisterUser_RegisterButton|Register]", converter: new StringCaseConverter("U"));
            var registerCommand = new EventToCommand
            {
                EventName = nameof(Button.Clicked)
            };
            registerCommand.SetBinding(EventToCommand.CommandProperty, nameof(LoginViewModel.RegisterCommand));
            Interaction.SetBehaviors(registerButton, new BehaviorCollection { registerCommand });

            var signUpButton = new Button
            {
                HeightRequest = 40,
                WidthRequest = 140,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                CornerRadius = 0,
                
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.White,
                BackgroundColor = (Color)Application.Current.Resources["ForegroundBrandingColor"]
            };
            signUpButton.SetBinding(IsEnabledProperty, nameof(BaseViewModel.IsWorking), converter: new NegatingBooleanConverter());
            signUpButton.SetBinding(IsVisibleProperty, nameof(LoginViewModel.SignUpEnabled));
            signUpButton.SetBinding(Button.TextProperty, "T[RegisterUser_SignUpButton|Sign Up]", converter: new StringCaseConverter("U"));
            var signUpCommand = new EventToCommand
            {
                EventName = nameof(Button.Clicked)
            };
            signUpCommand.SetBinding(EventToCommand.CommandProperty, nameof(LoginViewModel.SignUpCommand));
            Interaction.SetBehaviors(signUpButton, new BehaviorCollection { signUpCommand });

            stack.Children.Add(signInButton);
            stack.Children.Add(registerButton);
            stack.Children.Add(signUpButton);

            return stack;
        }

        /// <summary>
        /// Stacks the row of three buttons above the forgot-password button. The stack starts
        /// vertical, and OnSizeAllocated changes its orientation afterwards.
        /// </summary>
        private static StackLayout BuildOuterButtonStack(StackLayout buttonStack)
        {
            var stack = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 15
            };


            stack.Children.Add(buttonStack);

            // The button is built without behaviours, and the ForgottenPasswordCommand wiring is
            // attached here instead.
            var forgotPasswordButton = BuildForgotPasswordButton();
            var forgotPasswordCommand = new EventToCommand
            {
                EventName = nameof(Button.Clicked)
            };
            forgotPasswordCommand.SetBinding(EventToCommand.CommandProperty, nameof(LoginViewModel.ForgottenPasswordCommand));
            Interaction.SetBehaviors(forgotPasswordButton, new BehaviorCollection { forgotPasswordCommand });
            stack.Children.Add(forgotPasswordButton);

            return stack;
        }

        /// <summary>
        /// Styled like the other buttons but 200 wide, to fit its longer label.
        /// </summary>
        private static Button BuildForgotPasswordButton()
        {
            // The IsEnabled = true initializer is superseded by the IsWorking binding set below
            // once that binding resolves.
            var forgotPasswordButton = new Button
            {
                HeightRequest = 40,
                WidthRequest = 200,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                CornerRadius = 0,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.White,
                BackgroundColor = (Color)Application.Current.Resources["ForegroundBrandingColor"],
                IsEnabled = true,
                HorizontalOptions = LayoutOptions.Center
            };
            forgotPasswordButton.SetBinding(IsEnabledProperty, nameof(BaseViewModel.IsWorking), converter: new NegatingBooleanConverter());
            forgotPasswordButton.SetBinding(Button.TextProperty, "T[SignIn_ForgotButton|Forgot Password]", converter: new StringCaseConverter("U"));

            return forgotPasswordButton;
        }

        /// <summary>
        /// Width greater than height puts the forgot-password button beside the three-button row,
        /// and otherwise below it. For example, 800 by 480 gives Horizontal, while 480 by 800 or a
        /// square 480 by 480 gives Vertical.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            if (width > height)
            {
                _outerButtonStack.Orientation = StackOrientation.Horizontal;
            }
            else
            {
                _outerButtonStack.Orientation = StackOrientation.Vertical;
            }

            // The orientation is changed before the base call so it is already set when the base
            // size handling runs.
            base.OnSizeAllocated(width, height);
        }
    }
}
