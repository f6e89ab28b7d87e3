/*
 * Builds a dialog page with a grouped, pull-to-refresh list in a three-row grid. The list header
 * holds a search bar and an optional custom toolbar, a footer sits below the list, and a
 * translucent busy overlay covers all rows. Bindings to the view model and the dynamic resources
 * "Item", "Group" and "ListItemClickCommand" drive everything. The constructor builds the layout
 * once. The search bar, toolbar and footer are kept in fields and given the page's BindingContext
 * explicitly: the search bar after each context change, the toolbar and footer after LoadView.
 */
using Velvobex.Portable.UI.Behaviors;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Converters;
using Velvobex.Portable.ViewModels;
using Velvobex.Portable.Views;
using System;
using Xamarin.Behaviors;
using Xamarin.Forms;

using Velvobex.Portable.Model.Helpers;

namespace Velvobex.Portable.UI.Views
{
    [View(ViewType.Dialog, ViewModelType.List)]
    public class ListDialogPage : DialogPageBase
    {
        /// <summary>
        /// Kept as fields so OnBindingContextChanged and LoadView can push the page's
        /// BindingContext to them after construction.
        /// </summary>
        SearchBar _searchBar;
        MobContentControl _customToolBar;
        MobContentControl _footer;

        /// <summary>
        /// The default constructor asks for RecycleElement.
        /// </summary>
        public ListDialogPage() : this(ListViewCachingStrategy.RecycleElement)
        {
        }

        public ListDialogPage(ListViewCachingStrategy listViewCachingStrategy)
        {
            // A non-null device-configured strategy overrides the one passed in, including the one
            // a subclass requests.
            BuildContent(DeviceConfigurationHelper.ListDialogCachingStrategy ?? listViewCachingStrategy);
        }

        protected void BuildContent(ListViewCachingStrategy listViewCachingStrategy)
        {
            // Rows are auto-sized header, star-sized list taking the remaining height, and
            // auto-sized footer.
            var grid = new Grid
            {
                RowDefinitions =
                        {
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Star },
                            new RowDefinition { Height = GridLength.Auto }
                        },
                ColumnSpacing = 0,
                RowSpacing = 0,
            };
            // Colour #33000000 is ARGB, black at alpha 0x33 (51/255, about 20% opacity), so the
            // list stays visible under the spinner.
            var activityHolder = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromHex("#33000000"),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            activityHolder.SetBinding(VisualElement.IsVisibleProperty, "IsWorking", BindingMode.OneWay);
            activityHolder.Children.Add(new ActivityIndicator
            {
                IsRunning = true,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = 70,
                WidthRequest = 70,
                Color = DialogPageBase.ActivityIndicatorColor
            });
            // The toolbar takes only its natural width in the Auto column, and the search bar
            // fills the rest.
            var searchToolBar = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent,
                ColumnDefinitions = {
                                new ColumnDefinition { Width = GridLength.Auto },
                                new ColumnDefinition { Width = GridLength.Star }
                            },
                RowDefinitions = {
                                new RowDefinition { Height = GridLength.Auto },
                            },
                ColumnSpacing = 0,
            };

            _searchBar = new SearchBar
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 40,
                WidthRequest = 1
            };
            _searchBar.SetBinding(SearchBar.TextProperty, "SearchText", BindingMode.TwoWay);
            _searchBar.SetBinding(SearchBar.PlaceholderProperty, "SearchBoxPlaceholder", BindingMode.OneWay);

            _customToolBar = new MobContentControl();
            // "[ToolBar]" is an indexer path on the binding context, and StaticResourceConverter
            // turns its value into the toolbar's template.
            _customToolBar.SetBinding(MobContentControl.ContentTemplateProperty, "[ToolBar]", BindingMode.OneWay, new StaticResourceConverter());
            searchToolBar.Children.Add(_customToolBar, 0, 0);
            searchToolBar.Children.Add(_searchBar, 1, 0);

            // Grouping is on, with each group's short name taken from FirstChar.
            var listView = new MobListView(listViewCachingStrategy)
            {
                IsPullToRefreshEnabled = true,
                SeparatorVisibility = SeparatorVisibility.None,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HasUnevenRows = true,
                IsGroupingEnabled = true,
                GroupShortNameBinding = new Binding("FirstChar"),
                Header = searchToolBar
            };
            // OneTime reads RefreshCommand once, when the binding is applied.
            listView.SetBinding(MobListView.RefreshCommandProperty, "RefreshCommand", BindingMode.OneTime);
            // TwoWay lets the list report that a pull started, and lets the view model end the
            // refresh by clearing IsRefreshing.
            listView.SetBinding(MobListView.IsRefreshingProperty, "IsRefreshing", BindingMode.TwoWay);
            listView.SetBinding(MobListView.ItemsSourceProperty, "Entities.Groups", BindingMode.OneWay);
            listView.SetBinding(MobListView.ShowHeaderProperty, "ShowListViewHeader", BindingMode.OneWay);
            listView.SetDynamicResource(MobListView.ItemTemplateProperty, "Item");
            listView.SetDynamicResource(MobListView.GroupHeaderTemplateProperty, "Group");

            var eventBehavior = new EventToScript { EventName = "ItemTapped" };
            listView.SetDynamicResource(EventToScript.CommandNameProperty, "ListItemClickCommand");

            Interaction.SetBehaviors(listView, new BehaviorCollection
                    {
                        eventBehavior
                    });

            _footer = new MobContentControl();
            _footer.SetBinding(MobContentControl.ContentTemplateProperty, "Footer", BindingMode.OneWay, new StaticResourceConverter());
            // The same Footer value supplies the template and, through SafeBooleanConverter, the
            // footer's visibility.
            _footer.SetBinding(VisualElement.IsVisibleProperty, "Footer", BindingMode.OneWay, new SafeBooleanConverter());

            // With no position given, the header goes into column 0, row 0.
            grid.Children.Add(new MobHeader());

            grid.Children.Add(listView, 0, 1);
            grid.Children.Add(_footer, 0, 2);
            // Spanning column 0..1 and rows 0..3 covers all three rows, so the overlay hides
            // header, list and footer while IsWorking is true.
            grid.Children.Add(activityHolder, 0, 1, 0, 3);

            base.Content = new ViewPageLayout
            {
                Content = grid
            };
        }
        /// <summary>
        /// Any exception from the base call or the assignment is swallowed, and the search bar then
        /// keeps its previous context.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            try
            {
                base.OnBindingContextChanged();

                _searchBar.BindingContext = BindingContext;
            }
            catch (Exception)
            {
                
            }
        }

        protected override PageRedirect LoadView()
        {
            // The base LoadView runs first; the toolbar and footer then get whatever
            // BindingContext it left, and its redirect is returned unchanged.
            var pageRedirect = base.LoadView();

            _customToolBar.BindingContext = BindingContext;
            _footer.BindingContext = BindingContext;
            return pageRedirect;
        }
    }
}
