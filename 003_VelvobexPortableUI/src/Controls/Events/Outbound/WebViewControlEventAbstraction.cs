/*
 * Uses explicit layout to place Source and Target at the same offset, so writing either field
 * overwrites the other.
 */
using System.Runtime.InteropServices;

namespace Velvobex.Portable.UI.Controls.Events.Outbound
{
    [StructLayout(LayoutKind.Explicit)]
    public class WebViewControlEventAbstraction
    {
        [FieldOffset(0)]
        public WebViewControlEventStub Source;

        [FieldOffset(0)]
        public WebViewControlDelegate Target;
    }
}
