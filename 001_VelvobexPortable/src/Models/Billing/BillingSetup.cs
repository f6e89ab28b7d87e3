/*
 * A plain container with one readable and settable RedirectUrl string.
 */
namespace Velvobex.Portable.Models.Billing
{
    public class BillingSetup
    {
        public string RedirectUrl { get; set; }
    }
}
