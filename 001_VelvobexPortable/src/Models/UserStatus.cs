/*
 * Declares user states whose values are cast from AccountStatus members. Registered is 1, Accepted
 * 2, Declined 3 and Banned 4, matching those account values numerically.
 */
using Velvobex.Portable.Models.Security;

namespace Velvobex.Portable.Models
{
    public enum UserStatus
    {
        Registered = (int)AccountStatus.Enabled,
        Accepted = (int)AccountStatus.Disabled,
        Declined = (int)AccountStatus.PaymentMethodRequired,
        Banned = (int)AccountStatus.SubscriptionRenewalPending
    }
}
