/*
 * Declares in-app subscriptions on the device: buying, restoring, reading and clearing the last
 * subscription, plus checks for support, status and required cancellation, the product
 * description, and an upgraded-from-purchase flag.
 */
using System.Threading.Tasks;

namespace Velvobex.Portable.Services
{

    /// <summary>
    /// Appstore for Apple and Google Play for Android
    /// </summary>
    public interface IMobileBillingService
    {
        AppStoreSubscription GetLastSubscription();

        Task BuySubscription();

        bool SupportsInAppPurchase();

        Task<AppStoreSubscription> RestorePurchase();

        void ClearLastSubscription();

        Task<bool> AppStoreSubscriptionRequiresCancellation();

        Task<string> GetProductDescription();

        bool IsUpgradedFromIap();

        void SetUpgradedFromIap();

        SubscriptionStatus GetSubscriptionStatus();
    }
}
