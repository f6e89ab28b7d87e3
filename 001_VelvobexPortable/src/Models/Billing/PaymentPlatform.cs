/*
 * Declares payment platform names as const strings, so their values are copied into calling
 * assemblies at compile time.
 */
namespace Velvobex.Portable.Models.Billing
{
    public static class PaymentPlatform
    {
        public const string Stripe = "Stripe";
        public const string Apple = "Apple";
    }
}
