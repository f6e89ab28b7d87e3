// Stands in for Plugin.InAppBilling: a store that holds no purchases and takes no payment, so the app stays unpaid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    public enum ItemType { InAppPurchase, Subscription }
    public enum PurchaseState { Purchased, Canceled, Refunded, Purchasing, Failed, Restored, Deferred, PaymentPending, Unknown }
    public enum ConsumptionState { NoYetConsumed, Consumed }

    public enum PurchaseError
    {
        BillingUnavailable, DeveloperError, ItemUnavailable, GeneralError, UserCancelled, AppStoreUnavailable, PaymentNotAllowed,
        PaymentInvalid, InvalidProduct, ProductRequestFailed, RestoreFailed, ServiceUnavailable, AlreadyOwned, NotOwned,
        ServiceDisconnected, ServiceTimeout
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error, string message = null) : base(message ?? error.ToString())
        {
            PurchaseError = error;
        }

        public PurchaseError PurchaseError { get; }
    }

    public class InAppBillingPurchase
    {
        public string Id { get; set; }
        public string TransactionIdentifier { get; set; }
        public DateTime TransactionDateUtc { get; set; }
        public string ProductId { get; set; }
        public IList<string> ProductIds { get; set; }
        public bool AutoRenewing { get; set; }
        public string PurchaseToken { get; set; }
        public PurchaseState State { get; set; }
        public ConsumptionState ConsumptionState { get; set; }
        public bool IsAcknowledged { get; set; }
        public string ObfuscatedAccountId { get; set; }
        public string ObfuscatedProfileId { get; set; }
        public string ApplicationUsername { get; set; }
        public string Payload { get; set; }
        public string OriginalJson { get; set; }
        public string Signature { get; set; }
    }

    public class InAppBillingProduct
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ProductId { get; set; }
        public string LocalizedPrice { get; set; }
        public string CurrencyCode { get; set; }
        public long MicrosPrice { get; set; }
        public object AppleExtras { get; set; }
    }

    public interface IInAppBilling
    {
        bool IsConnected { get; }
        Task<bool> ConnectAsync();
        Task DisconnectAsync();
        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType);
        Task<IEnumerable<(string, bool)>> FinalizePurchaseAsync(params string[] transactionIdentifiers);
        Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
        Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
    }

    /// <summary>Current answers unpaid; only a test that sets its own store changes that.</summary>
    public class CrossInAppBilling : IInAppBilling
    {
        public static IInAppBilling Current { get; set; } = new CrossInAppBilling();

        public bool IsConnected { get; private set; }

        /// <summary>
        /// This reports a connection without reaching any store, unlike the plugin, which connects
        /// to the platform's billing service.
        /// </summary>
        public Task<bool> ConnectAsync() => Task.FromResult(IsConnected = true);

        public Task DisconnectAsync() => Task.FromResult(IsConnected = false);

        /// <summary>
        /// This throws at the call itself instead of returning a faulted task, and no store is
        /// asked, unlike the plugin, which starts a store purchase.
        /// </summary>
        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType) =>
            throw new InAppBillingPurchaseException(PurchaseError.PaymentNotAllowed);

        /// <summary>
        /// Every transaction is reported as not finalized, and product info and purchases come back
        /// empty, as no store is asked.
        /// </summary>
        public Task<IEnumerable<(string, bool)>> FinalizePurchaseAsync(params string[] transactionIdentifiers) =>
            Task.FromResult(transactionIdentifiers.Select(id => (id, false)));

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
            Task.FromResult(Enumerable.Empty<InAppBillingProduct>());

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType) =>
            Task.FromResult(Enumerable.Empty<InAppBillingPurchase>());
    }
}
