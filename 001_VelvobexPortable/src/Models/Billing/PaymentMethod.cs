/*
 * Holds card details for a payment method and derives a display expiry from the month and year.
 */
namespace Velvobex.Portable.Models.Billing
{
    public class PaymentMethod
    {
        public string Token { get; set; }
        public string CardNumber { get; set; }
        public long ExpMonth { get; set; }
        public long ExpYear { get; set; }
        public string Brand { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Month 3 with year 2009 gives "03/09": the month and the year minus 2000 are each padded
        /// to two digits. An ExpMonth of 0 yields an empty string.
        /// </summary>
        public string Expiry => ExpMonth != 0 ? ExpMonth.ToString("00") + "/" + (ExpYear - 2000).ToString("00") : "";

        public string StripeCustomerId { get; set; }
    }
}
