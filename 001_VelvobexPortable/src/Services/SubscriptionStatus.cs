/*
 * Subscription states; Valid aliases Active (1) and NoIap aliases NoSubscription (0), so each pair
 * compares equal.
 */
namespace Velvobex.Portable.Services
{
    public enum SubscriptionStatus
    {
        NoSubscription = 0,
        Active = 1,
        Expired = 2,
        ShouldBeCancelled = 3,
        Unknown = 4,
        Upgraded = 5,
        Valid = Active,
        NoIap = NoSubscription
    }
}
