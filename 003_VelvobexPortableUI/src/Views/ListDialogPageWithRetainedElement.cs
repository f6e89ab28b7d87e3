/*
 * Variant of ListDialogPage that asks for RetainElement caching, though a non-null
 * device-configured strategy still takes precedence.
 */
using Velvobex.Portable.UI.Behaviors;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.Views;
using Xamarin.Behaviors;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Views
{
    public class ListDialogPageWithRetainedElement : ListDialogPage
    {
        public ListDialogPageWithRetainedElement() : base(ListViewCachingStrategy.RetainElement)
        {

        }
    }
}
