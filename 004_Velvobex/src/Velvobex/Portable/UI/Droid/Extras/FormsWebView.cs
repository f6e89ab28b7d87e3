/*
 * Android WebView clients that forward page events to a FormsWebView element. The chrome client
 * mirrors load progress on a progress bar and reports completion when progress reaches 100. The
 * view client lets element handlers cancel navigations, and when a page finishes it injects
 * script, updates the element's Uri and reports completion again. The bridge exposes invokeAction
 * to page script and passes the string it receives to the renderer's OnScriptNotify.
 */
using System;
using Android.Content;
using Android.Webkit;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Controls.Events;
using Android.Views;
using Android.Widget;

namespace Velvobex.Portable.UI.Droid.Extras
{
    /// <summary>
    /// FormsWebViewChromeClient
    /// </summary>
    public class FormsWebViewChromeClient : WebChromeClient
    {
        /// <summary>
        /// Supplied by the caller and updated on every progress callback.
        /// </summary>
        private Android.Widget.ProgressBar progressBar;

        /// <summary>
        /// FormsWebViewChromeClient
        /// </summary>
        public FormsWebViewChromeClient(FormsWebView element, FormsWebViewRenderer renderer, Android.Widget.ProgressBar progressBar)
        {
            Element = element;
            Renderer = renderer;
            this.progressBar = progressBar;
        }
        private FormsWebView Element
        {
            get;
            set;
        }
        private FormsWebViewRenderer Renderer
        {
            get;
            set;
        }

        public override void OnProgressChanged(WebView view, int newProgress)
        {
            base.OnProgressChanged(view, newProgress);
            // The animated SetProgress(int, bool) overload exists only from API 24, so older
            // devices set Progress directly.
            if ((int)Android.OS.Build.VERSION.SdkInt >= 24)
            {
                this.progressBar.SetProgress(newProgress, true);
            }
            else
            {
                this.progressBar.Progress = newProgress;
            }
            // OnPageFinished in FormsWebViewClient also raises completion, so handlers may see it
            // more than once per load.
            if (newProgress == 100)
            {
                var builder = new Controls.Events.Inbound.NavigationCompletedDelegate(Element, view.Url, true);
                Element.InvokeEvent(Portable.UI.Controls.Events.Inbound.WebViewEventType.OnNavigationCompleted, builder);
            }
        }
    }

    /// <summary>
    /// FormsWebViewClient
    /// </summary>
    public class FormsWebViewClient : WebViewClient
    {
        private FormsWebView Element
        {
            get;
            set;
        }
        private FormsWebViewRenderer Renderer
        {
            get;
            set;
        }

        /// <summary>
        /// FormsWebViewClient
        /// </summary>
        public FormsWebViewClient(FormsWebView element, FormsWebViewRenderer renderer)
        {
            Element = element;
            Renderer = renderer;
        }

        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            var builder = new Controls.Events.Inbound.NavigationRequestedDelegate(Element, request.Url.ToString());
            var args = (Controls.Events.Inbound.NavigationRequestedDelegate)Element.InvokeEvent(Portable.UI.Controls.Events.Inbound.WebViewEventType.OnNavigationRequested, builder);
            // Returning true stops the WebView from loading the URL, so a handler that sets Cancel
            // blocks the navigation.
            return args.Cancel;
        }

        public override void OnPageFinished(WebView view, string url)
        {
            // Script injection happens before the Uri property is updated and before the
            // completion event is raised.
            Renderer.InjectJS(Portable.UI.Controls.Events.Outbound.WebViewControlDelegate.InjectedFunction);
            Element.SetValue(FormsWebView.UriProperty, url);
            var builder = new Controls.Events.Inbound.NavigationCompletedDelegate(Element, url, true);
            Element.InvokeEvent(Portable.UI.Controls.Events.Inbound.WebViewEventType.OnNavigationCompleted, builder);
            base.OnPageFinished(view, url);
        }

        public override void OnReceivedSslError(WebView view, SslErrorHandler handler, Android.Net.Http.SslError error)
        {
        }
    }

    /// <summary>
    /// FormsWebViewJSBridge
    /// </summary>
    public class FormsWebViewJSBridge : Java.Lang.Object
    {
        /// <summary>
        /// Held weakly so the bridge does not keep the renderer alive. Once the renderer has been
        /// collected, calls from script are silently dropped.
        /// </summary>
        private readonly System.WeakReference<FormsWebViewRenderer> Renderer;

        /// <summary>
        /// FormsWebViewJSBridge
        /// </summary>
        public FormsWebViewJSBridge(FormsWebViewRenderer renderer)
        {
            Renderer = new System.WeakReference<FormsWebViewRenderer>(renderer);
        }

        /// <summary>
        /// These attributes expose the method to page script as invokeAction, under whatever name
        /// the interface object is registered with.
        /// </summary>
        [JavascriptInterfaceAttribute]
        [Java.Interop.ExportAttribute("invokeAction")]
        public void InvokeAction(string data)
        {
            if (Renderer != null)
            {
                if (Renderer.TryGetTarget(out FormsWebViewRenderer formsWebViewRenderer))
                {
                    formsWebViewRenderer.OnScriptNotify(data);
                }
            }
        }
    }

    /// <summary>
    /// WebViewStringDataSettings
    /// </summary>
    public class WebViewStringDataSettings
    {
        public string MimeType { get; set; } = "text/html";

        public string EncodingType { get; set; } = "UTF-8";

        public string HistoryUri { get; set; } = "";
    };
}
