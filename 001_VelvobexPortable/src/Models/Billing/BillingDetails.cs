/*
 * Turns the billing profile's current invoice period and trial flag into the name and date text
 * shown for that period.
 */
namespace Velvobex.Portable.Models.Billing
{
    public class BillingDetails
    {
        public BillingProfile BillingProfile { get; set; }
        public InvoicePeriod CurrentPeriod { get; set; }
        public bool InTrial { get; set; }

        public string GetCurrentPeriodName()
        {
            return InTrial ? "Trial" : "Current Period";
        }

        /// <summary>
        /// The trial's end while in trial, otherwise the span of the current period.
        /// </summary>
        public string GetCurrentPeriodDate()
        {
            // Without a period there is no date text, though GetCurrentPeriodName still answers
            // from InTrial alone.
            if (CurrentPeriod == null) return null;
            // A trial with no TrialExpiry falls through to the start–end span, as outside a trial.
            if (InTrial && CurrentPeriod.TrialExpiry != null) return $"Ends {CurrentPeriod.TrialExpiry:dd MMM yyyy}";
            return $"{CurrentPeriod.StartedOn:dd MMM yyyy} - {CurrentPeriod.EndedOn:dd MMM yyyy}";
        }
    }
}
