/*
 * Base for web view event payloads, holding the sending FormsWebView; the constructor is
 * protected, so only subclasses create instances.
 */
namespace Velvobex.Portable.UI.Controls.Events.Inbound
{
    public class WebViewDelegate
    {
        public delegate void WebViewControlChangedDelegate(object sender, FormsWebView element, object control);

        public FormsWebView Sender { get; set; }

        protected WebViewDelegate(FormsWebView sender)
        {
            this.Sender = sender;
        }
    }
}
