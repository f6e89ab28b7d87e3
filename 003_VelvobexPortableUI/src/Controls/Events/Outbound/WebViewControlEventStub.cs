/*
 * Empty class with no members, used as the type of the Source field.
 */
namespace Velvobex.Portable.UI.Controls.Events.Outbound
{
    public class WebViewControlEventStub
    {
    }
}
