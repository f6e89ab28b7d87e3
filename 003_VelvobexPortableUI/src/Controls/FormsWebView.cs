using Velvobex.Portable.UI.Controls.Events.Inbound;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
    /// <summary>
    /// A web view whose Uri only changes when no NavigationStarted handler cancels the request.
    /// </summary>
    public class FormsWebView : View
    {
        public delegate NavigationRequestedDelegate WebViewNavigationStartedEventHandler(NavigationRequestedDelegate eventObj);

        public static readonly BindableProperty UriProperty = BindableProperty.Create(nameof(Uri), typeof(string), typeof(FormsWebView), null, BindingMode.TwoWay);

        public event WebViewNavigationStartedEventHandler NavigationStarted;

        public string Uri
        {
            get { return (string) GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }

        /// <summary>
        /// Called by the platform view before it loads uri.
        /// </summary>
        public NavigationRequestedDelegate HandleNavigationStartRequest(string uri)
        {
            var request = NavigationStarted?.Invoke(new NavigationRequestedDelegate(this, uri)) ?? new NavigationRequestedDelegate(this, uri);
            if (!request.Cancel)
                Uri = uri;
            return request;
        }
    }
}
