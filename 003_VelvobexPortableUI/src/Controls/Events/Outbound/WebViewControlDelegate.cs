namespace Velvobex.Portable.UI.Controls.Events.Outbound
{
    /// <summary>
    /// The type of the Target field.
    /// </summary>
    public class WebViewControlDelegate
    {
    }
}
