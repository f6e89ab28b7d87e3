/*
 * Declares account states numbered 1 to 6. Ok is an alias equal to Enabled, so the two compare
 * equal, and 0 matches no member.
 */
namespace Velvobex.Portable.Models.Security
{
    public enum AccountStatus
    {
        Enabled = 1,
        Disabled = 2,
        PaymentMethodRequired = 3,
        SubscriptionRenewalPending = 4,
        AdminLocked = 5,
        ServiceExpired = 6,
        Ok = Enabled
    }
}
