/*
 * Holds a billing record as named fields in the base Entity, with typed properties that read and
 * write them through its indexer. Derived members combine license counts, list prices and the
 * discount fraction into totals. Three formatters turn these into display text in pounds. App
 * store subscriptions skip the price text: one formatter returns a fixed notice and the other
 * returns null.
 */
using Velvobex.Portable.Database;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace Velvobex.Portable.Models.Billing
{
    public class BillingProfile : Entity
    {
        /// <summary>
        /// Uses a fixed table name and leaves the base's script and event settings unchanged.
        /// </summary>
        public BillingProfile() : base("velvobex_BillingProfile") { }
        /// <summary>
        /// Any other table name turns the script engine off and disables events for this instance.
        /// </summary>
        public BillingProfile(string tableName) : base(tableName) { UseScriptEngine = false; DisableEvents = true; }
        /// <summary>
        /// Non-nullable getters unbox the stored value, so a read throws if the field is null or
        /// holds another type.
        /// </summary>
        public Guid BillingProfileId { get => (Guid)this["BillingProfileId"]; set => this["BillingProfileId"] = value; }
        public decimal SalesTaxRate { get => (decimal)this["SalesTaxRate"]; set => this["SalesTaxRate"] = value; }
        public string Currency { get => (string)this["Currency"]; set => this["Currency"] = value; }
        public bool ReverseCharge { get => (bool)this["ReverseCharge"]; set => this["ReverseCharge"] = value; }
        public decimal Discount { get => (decimal)this["Discount"]; set => this["Discount"] = value; }
        public bool Annual { get => (bool)this["Annual"]; set => this["Annual"] = value; }
        public decimal DevicePrice { get => (decimal)this["DevicePrice"]; set => this["DevicePrice"] = value; }
        public decimal UserPrice { get => (decimal)this["UserPrice"]; set => this["UserPrice"] = value; }
        public decimal UserPriceAnnual { get => (decimal)this["UserPriceAnnual"]; set => this["UserPriceAnnual"] = value; }
        public decimal DataPrice { get => (decimal)this["DataPrice"]; set => this["DataPrice"] = value; }
        public string UserType { get => (string)this["UserType"]; set => this["UserType"] = value; }
        public string UserTypeAnnual { get => (string)this["UserTypeAnnual"]; set => this["UserTypeAnnual"] = value; }
        public string DeviceType { get => (string)this["DeviceType"]; set => this["DeviceType"] = value; }
        public decimal FreeData { get => (decimal)this["FreeData"]; set => this["FreeData"] = value; }
        public int DeviceLicenses { get => (int)this["DeviceLicenses"]; set => this["DeviceLicenses"] = value; }
        public int UserLicenses { get => (int)this["UserLicenses"]; set => this["UserLicenses"] = value; }
        public int FreeDeviceLicenses { get => (int)this["FreeDeviceLicenses"]; set => this["FreeDeviceLicenses"] = value; }
        public int FreeUserLicenses { get => (int)this["FreeUserLicenses"]; set => this["FreeUserLicenses"] = value; }
        public int? PendingTotalUserLicences { get => (int?)this["PendingTotalUserLicences"]; set => this["PendingTotalUserLicences"] = value; }
        public string PaymentMethods { get => (string)this["PaymentMethods"]; set => this["PaymentMethods"] = value; }
        public Guid CustomerId { get => (Guid)this["BillingProfileId"]; set => this["BillingProfileId"] = value; }
        /// <summary>
        /// Unlike the other flags, a null stored value reads as false here.
        /// </summary>
        public bool IsAppStoreSubscription { get => (bool?)this["IsAppStoreSubscription"] ?? false; set => this["IsAppStoreSubscription"] = value; }
        public List<PaymentMethod> GetPaymentMethods()
        {
            // Blank or whitespace text gives an empty list without calling the parser; any other
            // text must be a JSON array of payment methods.
            if (string.IsNullOrWhiteSpace(PaymentMethods)) return new List<PaymentMethod>();
            return JsonConvert.DeserializeObject<List<PaymentMethod>>(PaymentMethods);
        }

        public int TotalDevices => FreeDeviceLicenses + DeviceLicenses;
        public int TotalUsers => FreeUserLicenses + UserLicenses;
        /// <summary>
        /// Discount is a fraction: with Annual false, UserPrice 10 and Discount 0.2, the result is
        /// 10 × 0.8 = 8.
        /// </summary>
        public decimal DiscountedUserPrice => (Annual ? UserPriceAnnual : UserPrice) * (decimal.One - Discount);
        public decimal DiscountedDevicePrice => DevicePrice * (decimal.One - Discount);
        /// <summary>
        /// Only paid licenses are charged; free ones count toward TotalUsers but not here. Five
        /// paid licenses at 8 give 40.
        /// </summary>
        public decimal TotalUserPrice => UserLicenses * DiscountedUserPrice;
        public decimal TotalDevicePrice => DeviceLicenses * DiscountedDevicePrice;

        public string GetPriceInfo()
        {
            if(IsAppStoreSubscription)
            {
                return "See In-App Purchase";
            }
            // Shows the undiscounted list price; the discount appears only in GetTotalPriceInfo.
            var priceInfo = new StringBuilder("£");
            if (Annual)
            {
                // "#,0.00" groups thousands and keeps two decimals, so 1234.5 becomes "1,234.50"
                // under a culture that uses commas.
                priceInfo.Append(UserPriceAnnual.ToString("#,0.00"));
            }
            else
            {
                priceInfo.Append(UserPrice.ToString("#,0.00"));
            }
            priceInfo.Append("+VAT per user");
            return priceInfo.ToString();
        }

        public string GetTotalPriceInfo()
        {
            if (IsAppStoreSubscription)
                return null;

            // The total uses discounted prices and leaves out free licenses; the period word
            // follows Annual.
            var priceInfo = new StringBuilder("Total: £").Append(TotalUserPrice.ToString("#,0.00")).Append("+VAT per ").Append(Annual ? "year" : "month");
            if(Discount > 0)
            {
                // P formats the fraction as a percentage in the current culture, so 0.2 shows as
                // 20 percent.
                priceInfo.AppendFormat(" ({0:P} discount applied)", Discount);
            }
            return priceInfo.ToString();
        }

        public string GetQuantityInfo()
        {
            // App store subscriptions are not handled separately here: 3 paid and 2 free give "5
            // (including 2 free user licenses)".
            var quantityInfo = new StringBuilder(TotalUsers.ToString());
            if (FreeUserLicenses > 0)
            {
                quantityInfo.Append(" (including ").Append(FreeUserLicenses).Append(" free user license");
                // Only counts above one get the plural, so 1 free license reads "license".
                if(FreeUserLicenses > 1) quantityInfo.Append("s");
                quantityInfo.Append(")");
            }
            return quantityInfo.ToString();
        }
    }
}
