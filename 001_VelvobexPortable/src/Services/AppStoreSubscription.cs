/*
 * Holds a subscription's expiry time together with the purchase and product it came from.
 */
using Velvobex.Portable.Models.Billing;
using System;

namespace Velvobex.Portable.Services
{
    public class AppStoreSubscription
    {
        public DateTime Expiry { get; set; }
        public AppStorePurchase Purchase { get; set; }
        public AppStoreProductInfo Product { get; set; }
    }
}
