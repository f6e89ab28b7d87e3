/*
 * Names the three sources a web view's content can come from.
 */
namespace Velvobex.Portable.UI.Controls.Enumerations
{
    public enum WebViewContentType
    {
        StringData,
        LocalFile,
        Internet
    }
}
