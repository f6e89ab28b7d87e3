/*
 * Lays out a dialog page as a two-by-two grid: a header across the top row, an optional sidebar in
 * column 0 and main content in column 1 of row 1. A dimming overlay covers column 1 while the
 * binding context's IsWorking is true. Content arrives as DataTemplates through TryHandleResource,
 * which places each known key into its cell and then moves the overlay to the end of the child
 * list so it stays above the new view. The bottom padding for fixed content is read from the
 * hardware service once and cached for every instance.
 */
using Velvobex.Portable.UI.Controls;
using Xamarin.Forms;
using Autofac;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Services;

namespace Velvobex.Portable.UI.Views
{
    public class BasicDialogPage : DialogPageBase
    {
        private readonly Grid _layoutGrid;
        private readonly Grid _dimmer;
        /// <summary>
        /// This field is shared across all instances and stays null until the first BottomMargin
        /// call.
        /// </summary>
        private static int? _bottomMargin;

        public BasicDialogPage()
        {
            _layoutGrid = new Grid()
            {
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition() {Height = GridLength.Auto},
                    new RowDefinition() {Height = new GridLength(1, GridUnitType.Star)}
                },
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition {Width = GridLength.Auto},
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)}
                },
                ColumnSpacing = 0,
                RowSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            // #33000000 is ARGB, a mostly transparent black that shades the content while the
            // spinner runs.
            _dimmer = new Grid()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromHex("#33000000"),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            _dimmer.SetBinding(IsVisibleProperty, "IsWorking");

            _dimmer.Children.Add(new ActivityIndicator()
            {
                IsRunning = true,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = 70,
                WidthRequest = 70,
                Color = ActivityIndicatorColor
            });

            _layoutGrid.Children.Add(new MobHeader(),0,2,0,1);
            // The overlay spans column 1 over both rows, leaving column 0 and the sidebar
            // undimmed.
            _layoutGrid.Children.Add(_dimmer,1,2,0,2);


            Content = new ViewPageLayout()
            {
                Content = _layoutGrid
            };
        }

        /// <summary>
        /// The grid draws later children above earlier ones, so re-adding the overlay after each
        /// content view keeps it on top. Without this step, content added after the constructor
        /// would cover the spinner.
        /// </summary>
        private void ShiftDimmer()
        {
            _layoutGrid.Children.Remove(_dimmer);
            _layoutGrid.Children.Add(_dimmer,1,2,0,2);
        }
        /// <summary>
        /// Returns false for the three keys below, including a sidebar that is skipped on phones.
        /// Any other key returns true and is left unplaced.
        /// </summary>
        protected override bool TryHandleResource(string key, DataTemplate resource)
        {
            switch (key)
            {
                case "PageContent":
                    // Scrolling content goes in column 1, row 1, using the Add overload that takes
                    // left and top. Unlike FixedPageContent, it gets no bottom padding.
                    _layoutGrid.Children.Add(new StackLayout
                    {
                        Orientation = StackOrientation.Vertical,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Padding = 0,
                        Children = {
                            new ScrollView {
                                Orientation = ScrollOrientation.Vertical,
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                Content = new MobContentControl {
                                    ContentTemplate = resource
                                }
                            }
                        }
                    }, 1, 1);
                    ShiftDimmer();
                    return false;
                case "FixedPageContent":
                    _layoutGrid.Children.Add(new MobContentControl
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Padding = new Thickness(0, 0, 0,BottomMargin()),
                        ContentTemplate = resource
                    }, 1, 1);
                    ShiftDimmer();
                    return false;
                case "SideBarContent":
                    // On phones the sidebar template is never placed.
                    if (Device.Idiom == TargetIdiom.Phone)
                    {
                        return false;
                    }

                    _layoutGrid.Children.Add(new StackLayout
                    {
                        WidthRequest = 250,
                        Children = {
                            new ScrollView {
                                Orientation = ScrollOrientation.Vertical,
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                Content = new MobContentControl {
                                    ContentTemplate = resource
                                }
                        }
                    }}, 0, 1);
                    ShiftDimmer();
                    return false;
            }
            return true;
        }
        private int BottomMargin()
        {
            if(!_bottomMargin.HasValue)
            {
                _bottomMargin = Bootstrapper.Container.Resolve<IHardwareService>().BottomMargin;
            }
            return _bottomMargin.Value;
        }
    }
}
