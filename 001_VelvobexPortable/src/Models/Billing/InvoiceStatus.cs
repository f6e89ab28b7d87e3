/*
 * Invoice status names as string constants, plus a preset group of them.
 */
namespace Velvobex.Portable.Models.Billing
{
    public static class InvoiceStatus
    {
        public const string Draft = "Draft";
        public const string Requested = "Requested";
        public const string RefundRequested = "RefundRequested";
        public const string Pending = "Pending";
        public const string Authorizing = "Authorizing";
        public const string Refunded = "Refunded";
        public const string Failed = "Failed";
        public const string Paid = "Paid";
        public const string Cancelled = "Cancelled";
        public const string Chargeback = "Chargeback";
        /// <summary>
        /// Holds seven of the ten statuses, leaving out RefundRequested, Refunded and Cancelled.
        /// The field is readonly but the array is not, so its elements can still be overwritten.
        /// </summary>
        public static readonly object[] PaidOrPendingStates = new object[]
        {
            Draft,
            Requested,
            Pending,
            Authorizing,
            Failed,
            Paid,
            Chargeback
        };
    }
}
