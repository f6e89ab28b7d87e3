/*
 * Lists the web view event kinds: navigation requested, navigation complete and a JavaScript
 * callback.
 */
namespace Velvobex.Portable.UI.Controls.Events.Inbound
{
    public enum WebViewEventType
    {
        NavigationRequested,
        NavigationComplete,
        JavascriptCallback
    }
}
