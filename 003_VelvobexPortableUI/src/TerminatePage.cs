/*
 * Shows a full-screen page on the primary branding colour that tells the user the app was updated
 * and must be closed and reopened, with two numbered steps side by side. The constructor builds
 * one grid and places an icon, a title and a message in it. For each step it adds a numbered icon,
 * a large picture and a caption, then sets a BasicDialogViewModel as the binding context. All four
 * text labels bind to that view model's T indexer, each with one string argument made of a key and
 * English text joined by '|'.
 */
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Model.ViewModel;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Views;
using Xamarin.Forms;

namespace Velvobex.Portable.UI
{
    public class TerminatePage : ViewPage
    {
        public TerminatePage()
        {
            // The grid has eight rows over two equal columns. The star rows at the top and bottom
            // share the leftover height equally, so the auto and fixed rows between them sit
            // centred vertically, and RowSpacing puts 15 units between rows. The background cast
            // throws if the ForegroundBrandingColor resource is missing or is not a Color.
            var layoutGrid = new Grid
            {
                BackgroundColor = (Color) Application.Current.Resources["ForegroundBrandingColor"],
                RowDefinitions = new RowDefinitionCollection()
                {
                    new RowDefinition() {Height = new GridLength(1, GridUnitType.Star)},
                    new RowDefinition() {Height = GridLength.Auto},
                    new RowDefinition() {Height = new GridLength(50)},
                    new RowDefinition() {Height = GridLength.Auto},
                    new RowDefinition() {Height = new GridLength(50)},
                    new RowDefinition() {Height = GridLength.Auto},
                    new RowDefinition() {Height = GridLength.Auto},
                    new RowDefinition() {Height = new GridLength(1, GridUnitType.Star)},
                },
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)}
                },
                RowSpacing = 15
            };


            var titleLabel = new Label()
            {
                TextColor = Color.White,
                FontAttributes = FontAttributes.Bold,
                FontSize = 20,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            // Only the binding path is set here. The text appears once BindingContext is assigned
            // at the end and inherited by the grid's children.
            titleLabel.SetBinding(Label.TextProperty, "T[TerminatePageTitle|Application Update]");

            var signLabel = new Label()
            {
                TextColor = Color.White,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };
            // The '\n' inside the fallback text is a real line break, and centred text alignment
            // centres both lines.
            signLabel.SetBinding(Label.TextProperty, "T[TerminatePageSign|The application has been updated\nPlease quit the app as per instructions and open again]");

            var step1 = new Label()
            {
                TextColor = Color.White,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };
            step1.SetBinding(Label.TextProperty, "T[TerminatePageInstructionStep1|Press 'Home' button twice]");

            var step2 = new Label()
            {
                TextColor = Color.White,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };
            step2.SetBinding(Label.TextProperty, "T[TerminatePageInstructionStep2|Swipe the app up to close]");

            // Grid.Children.Add takes left, right, top and bottom, with right and bottom
            // exclusive. So 0, 2, 1, 2 spans both columns in row 1.
            layoutGrid.Children.Add(new Label
            {
                TextColor = Color.White, Text = "\ueac0", FontFamily = "icomoon", FontSize = 40,
                HorizontalOptions = LayoutOptions.Center
            }, 0, 2, 1, 2);
            layoutGrid.Children.Add(titleLabel, 0, 2, 2, 3);
            layoutGrid.Children.Add(signLabel, 0, 2, 3, 4);
            //HOME/SWIPE
            layoutGrid.Children.Add(new Label
            {
                TextColor = Color.White,
                Text = "\ue981",
                FontFamily = "icomoon",
                FontSize = 28,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }, 0, 1, 4, 5);
            // This label sits in the same cell as the glyph above (column 0, row 4). Because the
            // grid draws later children on top, the step number appears over the icon.
            layoutGrid.Children.Add(new Label
            {
                TextColor = Color.White,
                Text = "1",
                FontSize = 14,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }, 0, 1, 4, 5);
            layoutGrid.Children.Add(new Label
            {
                TextColor = Color.White,
                Text = "\ue981",
                FontFamily = "icomoon",
                FontSize = 28,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }, 1, 2, 4, 5);
            layoutGrid.Children.Add(new Label
            {
                TextColor = Color.White,
                Text = "2",
                FontSize = 14,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }, 1, 2, 4, 5);
            //IMAGES
            layoutGrid.Children.Add(new Label
            {
                TextColor = Color.White,
                Text = "\ueabe",
                FontFamily = "icomoon",
                FontSize = 168,
                HorizontalOptions = LayoutOptions.Center
            }, 0, 1, 5, 6);
            layoutGrid.Children.Add(new Label
            {
                TextColor = Color.White,
                Text = "\ueabf",
                FontFamily = "icomoon",
                FontSize = 140,
                HorizontalOptions = LayoutOptions.Center
            }, 1, 2, 5, 6);
            // Captions go in row 6, under the matching picture in row 5: column 0 for step 1 and
            // column 1 for step 2.
            layoutGrid.Children.Add(step1, 0, 1, 6, 7);
            layoutGrid.Children.Add(step2, 1, 2, 6, 7);

            Content = layoutGrid;
            // BindingContext is assigned after Content so the grid and every bound label inherit
            // it. The view model receives the shared Autofac container.
            BindingContext = new BasicDialogViewModel(Bootstrapper.Container);

        }
    }
}
