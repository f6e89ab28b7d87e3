/*
 * Builds a password-change form in code. It has three masked entries bound two-way to
 * CurrentPassword, Password and PasswordConfirmation on the binding context, plus Submit and
 * Cancel buttons. EventToCommand behaviors turn the buttons' Clicked events into
 * ChangePasswordCommand and CancelCommand. Placeholder and button texts come from bindings through
 * the context's T indexer. The entries and Cancel bind IsEnabled to IsWorking through
 * NegatingBooleanConverter, while Submit follows AllowChangePassword alone. Everything is placed
 * into LayoutGrid, inherited from SplashBasePage; the base constructor runs before this one, so
 * LayoutGrid must be usable by then.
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
    public class ChangePasswordPage : SplashBasePage
    {

        public ChangePasswordPage ()
        {
var entryCurrentPassword = new Entry()
{
    WidthRequest = 300,
    TextColor = Color.Black,
    ClassId = "Light",
    IsPassword = true,
    VerticalOptions = LayoutOptions.Center,
    HorizontalOptions = LayoutOptions.Center
};
entryCurrentPassword.SetBinding(Entry.PlaceholderProperty, new Binding("T[ChangePassword_CurrentPasswordPlaceholder|Current Password]", converter: new StringCaseConverter("L")));
// TwoWay, so typing updates CurrentPassword on the context and a value set on the context shows in
// the field.
entryCurrentPassword.SetBinding(Entry.TextProperty, new Binding("CurrentPassword", mode: BindingMode.TwoWay));
// The same IsWorking binding through NegatingBooleanConverter is repeated on the other two entries
// and on Cancel, so all of them follow one flag.
entryCurrentPassword.SetBinding(Entry.IsEnabledProperty, new Binding("IsWorking", mode: BindingMode.OneWay, converter: new NegatingBooleanConverter()));

var entryPassword = new Entry()
{
    WidthRequest = 300,
    TextColor = Color.Black,
    ClassId = "Light",
    IsPassword = true,
    VerticalOptions = LayoutOptions.Center,
    HorizontalOptions = LayoutOptions.Center
};
entryPassword.SetBinding(Entry.PlaceholderProperty, new Binding("T[ChangePassword_NewPasswordPlaceholder|Password]", converter: new StringCaseConverter("L")));
entryPassword.SetBinding(Entry.TextProperty, new Binding("Password", mode: BindingMode.TwoWay));
entryPassword.SetBinding(Entry.IsEnabledProperty, new Binding("IsWorking", mode: BindingMode.OneWay, converter: new NegatingBooleanConverter()));

var entryConfirmPassword = new Entry()
{
    WidthRequest = 300,
    TextColor = Color.Black,
    ClassId = "Light",
    IsPassword = true,
    VerticalOptions = LayoutOptions.Center,
    HorizontalOptions = LayoutOptions.Center
};
entryConfirmPassword.SetBinding(Entry.PlaceholderProperty, new Binding("T[ChangePassword_ConfirmPasswordPlaceholder|Confirm Password]", converter: new StringCaseConverter("L")));
entryConfirmPassword.SetBinding(Entry.TextProperty, new Binding("PasswordConfirmation", mode: BindingMode.TwoWay));
entryConfirmPassword.SetBinding(Entry.IsEnabledProperty, new Binding("IsWorking", mode: BindingMode.OneWay, converter: new NegatingBooleanConverter()));

// Three equal star rows, one per entry; the 64-unit outer columns leave the entries in the middle
// column with fixed side gutters.
var entriesGrid = new Grid
{
    RowDefinitions =
    {
        new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
        new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
        new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
    },
    ColumnDefinitions =
    {
        new ColumnDefinition { Width = 64 },
        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
        new ColumnDefinition { Width = 64 }
    }
};

// Column 1 is the middle column; rows 0 to 2 keep the order current, new, confirm.
entriesGrid.Children.Add(entryCurrentPassword, 1, 0);
entriesGrid.Children.Add(entryPassword, 1, 1);
entriesGrid.Children.Add(entryConfirmPassword, 1, 2);

var buttons = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center, Spacing = 15 };

var submitButton = new Button
{
    HeightRequest = 40,
    WidthRequest = 140,
    FontSize = 14,
    FontAttributes = FontAttributes.Bold,
    BorderRadius = 0,
    VerticalOptions = LayoutOptions.Center,
    TextColor = Color.White,
    BackgroundColor = (Color)Application.Current.Resources["ForegroundBrandingColor"]
};

submitButton.SetBinding(Button.TextProperty, new Binding("T[ChangePassword_ChangePasswordButton|Submit]", converter: new StringCaseConverter("U")));
// Submit has no IsWorking binding; whether it can be pressed comes only from AllowChangePassword
// on the context.
submitButton.SetBinding(Button.IsEnabledProperty, new Binding("AllowChangePassword"));
// EventToCommand forwards the button's Clicked event to the bound ChangePasswordCommand, so the
// click is handled by the binding context rather than by a code-behind handler.
var changePasswordCommand = new EventToCommand { EventName = "Clicked" };
changePasswordCommand.SetBinding(EventToCommand.CommandProperty, "ChangePasswordCommand");
// Attaches the one-behavior collection to the button; without it the Clicked event reaches no
// command.
Interaction.SetBehaviors(submitButton, new BehaviorCollection { changePasswordCommand });

var cancelButton = new Button
{
    HeightRequest = 40,
    WidthRequest = 140,
    FontSize = 14,
    FontAttributes = FontAttributes.Bold,
    BorderRadius = 0,
    VerticalOptions = LayoutOptions.Center,
    TextColor = Color.White,
    BackgroundColor = (Color)Application.Current.Resources["ForegroundBrandingColor"],
};
var cancelCommand = new EventToCommand { EventName = "Clicked" };
cancelCommand.SetBinding(EventToCommand.CommandProperty, "CancelCommand");
Interaction.SetBehaviors(cancelButton, new BehaviorCollection { cancelCommand });
cancelButton.SetBinding(Button.TextProperty, new Binding("T[Global_Cancel|Cancel]", converter: new StringCaseConverter("U")));
cancelButton.SetBinding(Button.IsEnabledProperty, new Binding("IsWorking", mode: BindingMode.OneWay, converter: new NegatingBooleanConverter()));

buttons.Children.Add(submitButton);
buttons.Children.Add(cancelButton);

// On iOS the entry grid is wrapped in a ScrollView so the fields can scroll within row 1 if they
// do not fit; other platforms add the grid directly.
if (Device.RuntimePlatform == Device.iOS)
{
    LayoutGrid.Children.Add(new ScrollView { Content = entriesGrid }, 0, 1);
}
else
{
    LayoutGrid.Children.Add(entriesGrid, 0, 1);
}

// Row 1 holds the entries and row 3 the buttons; rows 0 and 2 are not filled here.
LayoutGrid.Children.Add(buttons, 0, 3);
        }
    }
}
