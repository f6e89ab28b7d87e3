/*
 * Plain data holders for in-app store billing: one purchase with its transaction, token, state and
 * signature fields, one product listing with localized and numeric price, and the outcome of
 * verifying a purchase. They carry no logic, and each member is a settable auto-property.
 */
using System;
using System.Collections.Generic;

namespace Velvobex.Portable.Models.Billing
{
    public class AppStorePurchase
    {
        public string Id { get; set; }
        public string TransactionIdentifier { get; set; }
        public DateTime TransactionDateUtc { get; set; }
        public string ProductId { get; set; }
        public int Quantity { get; set; }
        /// <summary>
        /// Kept alongside the single ProductId; nothing here keeps the two in step, and the
        /// sequence starts as null.
        /// </summary>
        public IEnumerable<string> ProductIds { get; set; }
        public bool AutoRenewing { get; set; }
        public string PurchaseToken { get; set; }
        public string State { get; set; }
        public string ConsumptionState { get; set; }
        public bool IsAcknowledged { get; set; }
        public string ObfuscatedAccountId { get; set; }
        public string ObfuscatedProfileId { get; set; }
        public string ApplicationUsername { get; set; }
        public string Payload { get; set; }
        public string OriginalJson { get; set; }
        public string Signature { get; set; }
    }

    public class AppStoreProductInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ProductId { get; set; }
        public string LocalizedPrice { get; set; }
        public string CurrencyCode { get; set; }
        public long MicrosPrice { get; set; }
        public string Extras { get; set; }
    }

    public class AppStorePurchaseVerificationResult
    {
        public bool Verified { get; set; }
        public string Message { get; set; }
    }
}
