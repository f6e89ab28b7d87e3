/*
 * Payload for a web view navigation request: the requested URI, a Cancel flag handlers can set,
 * and the sending FormsWebView.
 */
using System;

namespace Velvobex.Portable.UI.Controls.Events.Inbound
{
    public class NavigationRequestedDelegate : WebViewDelegate
    {
        public bool Cancel { get; set; }

        public string Uri { get; set; }

        public NavigationRequestedDelegate(FormsWebView element, string uri)
            : base(element)
        {
            this.Uri = uri;
        }
    }
}
