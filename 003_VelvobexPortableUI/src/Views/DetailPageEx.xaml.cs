/*
 * Hosts dialog content in a three-row grid: a MobHeader in the Auto top row, main content in the
 * star middle row and an optional footer in the Auto bottom row. Content arrives as DataTemplates
 * through TryHandleResource, which DialogPageBase.LoadView calls for each template in the loaded
 * dictionary. PageContent, FixedPageContent and FooterContent are placed in the grid and withheld
 * from Resources, while other keys are left for the base to store. A dimmer with a spinner, bound
 * to IsWorking, is moved to the end of the children after every insertion. The bottom padding is
 * read once and shared by all instances.
 */
using System.Collections.Generic;
using Velvobex.Portable.UI.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Autofac;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Services;

namespace Velvobex.Portable.UI.Views
{
	public class DetailDialogPage : DialogPageBase
    {
        readonly Grid _layoutGrid;
        ScrollView _pageContentScrollView;
        Grid _dimmer;

        /// <summary>
        /// Shared by every DetailDialogPage; null until BottomMargin first runs.
        /// </summary>
        static int? _bottomMargin;

        public DetailDialogPage ()
		{
		    _layoutGrid = new Grid
		    {
		        RowDefinitions =
		        {
		            new RowDefinition { Height = GridLength.Auto },
		            new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
		            new RowDefinition { Height = GridLength.Auto }
		        },
                ColumnSpacing = 0,
                RowSpacing = 0,
		        HorizontalOptions = LayoutOptions.FillAndExpand,
		        VerticalOptions = LayoutOptions.FillAndExpand
		    };

            // In Color.FromHex's ARGB form the leading 33 is the alpha byte, so the black overlay
            // is partly transparent.
            _dimmer = new Grid { VerticalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.FromHex("#33000000"), HorizontalOptions = LayoutOptions.FillAndExpand };
            _dimmer.SetBinding(Grid.IsVisibleProperty, new Binding("IsWorking", mode: BindingMode.OneWay));
            _dimmer.Children.Add(new ActivityIndicator { IsRunning = true, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center, HeightRequest = 70, WidthRequest = 70, Color = ActivityIndicatorColor });

            _layoutGrid.Children.Add(new MobHeader(), 0, 0);
		    // Add(view, left, right, top, bottom) uses exclusive ends: column 0, rows 0 and 1. The
		    // dimmer therefore covers the header and content but not the footer row.
		    _layoutGrid.Children.Add(_dimmer, 0, 1, 0, 2);

            base.Content = new ViewPageLayout
		    {
		        Content = _layoutGrid
            };
		}

	    /// <summary>
	    /// Returning false tells LoadView the template was consumed here and must not be added to
	    /// Resources; any other key returns true and is stored. PageContent and FixedPageContent
	    /// both go into row 1, so a dictionary holding both stacks two views there.
	    /// </summary>
	    protected override bool TryHandleResource(string key, DataTemplate resource)
	    {
	        switch (key)
            {
                case "PageContent":
                    // Scrolls vertically; the templated MobContentControl inside fills the
                    // available width and height.
                    _pageContentScrollView = new ScrollView
		            {
		                Orientation =  ScrollOrientation.Vertical
		            };
                    _pageContentScrollView.VerticalOptions = LayoutOptions.FillAndExpand;
		            _pageContentScrollView.Content = new MobContentControl
		            {
		                VerticalOptions = LayoutOptions.FillAndExpand, 
                        HorizontalOptions = LayoutOptions.FillAndExpand, 
                        ContentTemplate = resource 
                    };

		            var stack = new StackLayout
		            {
		                Orientation = StackOrientation.Vertical,
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Padding = 0
		            };

		            stack.Children.Add(_pageContentScrollView);

                    _layoutGrid.Children.Add(stack, 0, 1);
                    
		            // Re-adding the dimmer after the new child keeps it last among the children,
		            // so it draws above the content just added.
		            ShiftDimmer();
	                return false;

	            case "FooterContent":
	                // The bottom padding from BottomMargin lifts the footer by the device-reported
	                // margin; End keeps it at the bottom of its Auto row.
	                var footerStack = new StackLayout {
                        Orientation = StackOrientation.Vertical,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.End,
                        Spacing = 0,
                        Padding = new Thickness(0,0,0,BottomMargin())
                    };
	                // A 1-unit line in HorizontalLineColor sits above the footer's templated
	                // content.
	                footerStack.Children.Add(new BoxView
	                {
	                    HeightRequest = 1,
	                    HorizontalOptions = LayoutOptions.FillAndExpand,
                        Color = (Color)Application.Current.Resources["HorizontalLineColor"],
	                });
                    footerStack.Children.Add(new MobContentControl
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        BackgroundColor = (Color)Application.Current.Resources["SecondaryBackgroundColor"],
                        Padding =  0,
                        ContentTemplate = resource
                    });
                    
                    _layoutGrid.Children.Add(footerStack, 0, 2);

                    ShiftDimmer();
	                return false;

	            case "FixedPageContent":
	                // Unlike PageContent, this goes into row 1 without a ScrollView and carries
	                // the bottom padding itself.
	                _layoutGrid.Children.Add(new MobContentControl
	                {
	                    HorizontalOptions = LayoutOptions.FillAndExpand,
	                    VerticalOptions = LayoutOptions.FillAndExpand,
	                    Padding = new Thickness(0,0,0,BottomMargin()),
	                    ContentTemplate = resource
                    }, 0, 1);

	                ShiftDimmer();
	                return false;
            }

            return true;
	    }

	    /// <summary>
	    /// Remove then Add moves the dimmer to the end of the children, which renders it above
	    /// siblings in the same cells; its span stays column 0, rows 0 to 1.
	    /// </summary>
	    private void ShiftDimmer()
	    {
	        _layoutGrid.Children.Remove(_dimmer);
            _layoutGrid.Children.Add(_dimmer, 0, 1, 0, 2);
        }

        /// <summary>
        /// Resolves IHardwareService from the Bootstrapper container on the first call only. Later
        /// calls, on this or any other DetailDialogPage, return the cached static value, so a later
        /// change in the reported margin is not read.
        /// </summary>
        int BottomMargin()
	    {
	        if (!_bottomMargin.HasValue)
	        {
	            _bottomMargin = Infrastructure.Bootstrapper.Container.Resolve<IHardwareService>().BottomMargin;
	        }
	        return _bottomMargin.Value;
        }
    }
}
