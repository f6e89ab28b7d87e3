/*
 * Two plain data classes with no logic. InvoicePeriod describes a customer's billing window with
 * status, trial and invoice-count fields, and InvoicePeriodItem gives an id, type, name, and
 * created and deleted times.
 */
using System;

namespace Velvobex.Portable.Models.Billing
{
    public class InvoicePeriod
    {
        public Guid CustomerId { get; set; }
        public DateTime StartedOn { get; set; }
        public DateTime EndedOn { get; set; }
        /// <summary>
        /// These are nullable DateTimeOffset values, unlike the DateTime StartedOn and EndedOn, so
        /// comparing the two kinds goes through an implicit conversion.
        /// </summary>
        public DateTimeOffset? Cancelled { get; set; }
        public DateTimeOffset? Disabled { get; set; }
        public bool HasPaymentMethod { get; set; }
        public bool IsAppStoreSubscription { get; set; }
        public bool InTrial { get; set; }
        public DateTime? TrialExpiry { get; set; }
        public int NumberOfInvoices { get; set; }
    }

    public class InvoicePeriodItem
    {
        public Guid Id { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Deleted { get; set; }
    }
}
