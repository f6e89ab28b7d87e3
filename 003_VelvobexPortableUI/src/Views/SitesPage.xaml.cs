/*
 * Shows a list of sites under a header, with a semi-transparent busy overlay on top. The list
 * binds to Sites, and each row renders the item's Icon, Alias and Description through indexer
 * bindings. Tapping a row passes the selected item to the view model's StartClickCommand.
 */
namespace Velvobex.Portable.UI.Views
{
    using System;
    using Velvobex.Portable.UI.Controls;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    public class SitesPage : ViewPage
    {

        /// <summary>
        /// Requires the BindingContext to be a SitesViewModel; any other type makes the cast throw.
        /// </summary>
        void ListView_ItemTapped(object sender, EventArgs e)
        {
            ((Model.ViewModel.SitesViewModel)BindingContext).StartClickCommand.Execute(((MobListView)sender).SelectedItem);
        }

        public SitesPage()
        {
            // The middle Auto row holds nothing, so it collapses; the list fills the star row.
            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition {Height = GridLength.Auto}, //Header
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = new GridLength(1, GridUnitType.Star)}
                },
                ColumnSpacing = 0,
                RowSpacing = 0
            };

            var activityIndicatorLayout = new Grid()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromHex("#33000000"),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // The overlay covers the page only while IsWorking is true.
            activityIndicatorLayout.SetBinding(IsVisibleProperty, "IsWorking");

            activityIndicatorLayout.Children.Add(new ActivityIndicator
            {
                IsRunning = true,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = 70,
                WidthRequest = 70
            });

            // Builds each row's cell: the icon spans both rows of column 0, and the name sits
            // above the description in column 1.
            var template = new DataTemplate(() =>
            {
                var iconLabel = new Label
                {
                    FontFamily = "icomoon",
                    FontSize = 40,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    InputTransparent = true
                };
                // The bracketed path indexes the item itself, so each item must support a string
                // indexer with these keys.
                iconLabel.SetBinding(Label.TextProperty, "[Icon]");


                var siteNameLabel = new Label
                {
                    FontSize = 22,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.End,
                    InputTransparent = true
                };
                siteNameLabel.SetBinding(Label.TextProperty, "[Alias]");


                var descriptionLabel = new Label
                {
                    FontSize = 16,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    InputTransparent = true
                };
                descriptionLabel.SetBinding(Label.TextProperty, "[Description]");

                var cellGrid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition {Width = GridLength.Auto},
                        new ColumnDefinition {Width = GridLength.Star}
                    },
                    RowDefinitions =
                    {
                        new RowDefinition(){Height = GridLength.Auto},
                        new RowDefinition(){Height = GridLength.Auto},
                    },
                    ColumnSpacing = 40,
                    RowSpacing = 10,
                    Margin = 15,

                };

                cellGrid.Children.Add(iconLabel, 0, 1, 0, 2);
                cellGrid.Children.Add(siteNameLabel, 1, 2, 0, 1);
                cellGrid.Children.Add(descriptionLabel, 1, 2, 1, 2);

                return new MobViewCell { View = cellGrid };
            });


            var listView = new MobListView { ItemTemplate = template, HasUnevenRows = true };

            // HasUnevenRows is set, but on iOS every row is given a height of 80.
            if (Device.RuntimePlatform == Device.iOS)
            {
                listView.RowHeight = 80;
            }
           

            listView.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "Sites");
            // The handler reads SelectedItem, which the list sets for the tapped row.
            listView.ItemTapped += ListView_ItemTapped;

            
            grid.Children.Add(new MobHeader(), 0, 0);
            // Places the list in row 2 only (bottom index 3 is exclusive).
            grid.Children.Add(new ScrollView{Content = listView}, 0,1, 2, 3);
            // Added last and spanning rows 0–2, the overlay is drawn above the header and the
            // list.
            grid.Children.Add(activityIndicatorLayout,0,1, 0, 3);
            Content = grid;
        }
    }
}
