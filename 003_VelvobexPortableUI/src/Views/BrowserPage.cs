/*
 * Hosts a FormsWebView whose address is two-way bound to the view model's Url. The
 * BrowserViewModel can veto each navigation, because its OnNavigating result becomes the event's
 * Cancel flag. Dispose unhooks that handler and drops the web view.
 */
using System;
using Autofac;
using Velvobex.Portable.Model.ViewModel;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Controls.Events.Inbound;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Views
{
    public class BrowserPage : ViewPage
    {
        private AbsoluteLayout _absoluteLayout;
        private StackLayout _stackLayout;
        private Grid _layoutGrid;
        private FormsWebView _formsWebView;

        public BrowserPage()
        {
            _formsWebView=new FormsWebView();
            _formsWebView.SetBinding(FormsWebView.UriProperty, nameof(BrowserViewModel.Url), BindingMode.TwoWay);

            // Proportional bounds of 0, 0, 1, 1 with all flags set make the web view fill the
            // whole absolute layout.
            AbsoluteLayout.SetLayoutBounds(_formsWebView, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(_formsWebView, AbsoluteLayoutFlags.All);

            _formsWebView.HeightRequest= 1000;
            _formsWebView.WidthRequest= 1000;

            _formsWebView.NavigationStarted+= WebView_OnNavigationStarted;

            _absoluteLayout=new AbsoluteLayout();
            _absoluteLayout.Children.Add(_formsWebView);

            _stackLayout=new StackLayout();
            _stackLayout.Children.Add(_absoluteLayout);
            Content=_stackLayout;
        }

        private NavigationRequestedDelegate WebView_OnNavigationStarted(NavigationRequestedDelegate eventobj)
        {
            var url = eventobj?.Uri;
            // A null event or a blank address is returned untouched, so the view model is never
            // asked and Cancel keeps its value.
            if (eventobj == null || string.IsNullOrWhiteSpace(url))
            {
                return eventobj;
            }

            // The cast throws if the binding context is not a BrowserViewModel.
            var viewModel = (BrowserViewModel) BindingContext;

            eventobj.Cancel = viewModel.OnNavigating(url);

            return eventobj;
        }

        public override void Dispose()
        {
            if(_formsWebView != null)
            {
                // The handler is unsubscribed before the field is nulled, so the web view's event
                // no longer refers to this page.
                _formsWebView.NavigationStarted-= WebView_OnNavigationStarted;
            }
                
            _formsWebView=null;
            base.Dispose();
        }
    }
}
