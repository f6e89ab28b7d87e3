/*
 * A BrowserPage with no behaviour of its own beyond the base web view.
 */
namespace Velvobex.Portable.UI.Views
{
    public class BillingPaymentMethodPage : BrowserPage
    {
        public BillingPaymentMethodPage()
        {
        }
    }
}
