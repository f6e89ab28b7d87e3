using System;
using Velvobex.Portable.Model.Api;
using Velvobex.Portable.Models.Billing;

namespace Velvobex.Portable.Model.Api
{
    /// <summary>
    /// This request has no fields, so the server must work out which profile to return by other
    /// means.
    /// </summary>
    [Route("/Billing/GetBillingProfile")]
    public class GetBillingProfileRequest : IReturn<Velvobex.Portable.Models.Billing.BillingDetails>
    {
    }

    /// <summary>
    /// The server path must match exactly. The result type given here decides how the response is
    /// read.
    /// </summary>
    [Route("/Billing/SetupPaymentMethod")]
    public class SetupPaymentMethodRequest : IReturn<Velvobex.Portable.Models.Billing.BillingSetup>
    {
        /// <summary>
        /// Unlike SetupPaymentMethod2, this request names the customer explicitly.
        /// </summary>
        public Guid CustomerId { get; set; }

        public string SuccessUrl { get; set; }

        public string CancelUrl { get; set; }
    }

    /// <summary>
    /// A separate route from SetupPaymentMethod with no CustomerId, yet it returns the same
    /// BillingSetup type.
    /// </summary>
    [Route("/Billing/SetupPaymentMethod2")]
    public class SetupPaymentMethod2Request : IReturn<Velvobex.Portable.Models.Billing.BillingSetup>
    {
        public string SuccessUrl { get; set; }

        public string CancelUrl { get; set; }
    }

    /// <summary>
    /// Both objects are sent together. Either one may be null, since neither is checked.
    /// </summary>
    [Route("/Billing/HandleInAppPurchase")]
    public class HandleInAppPurchaseRequest : IReturn<Velvobex.Portable.Models.Billing.AppStorePurchaseVerificationResult>
    {
        public AppStorePurchase Purchase { get; set; }

        public AppStoreProductInfo ProductInfo { get; set; }
    }

    /// <summary>
    /// Marked IReturnVoid, so no response body is expected.
    /// </summary>
    [Route("/Billing/CancelCustomer")]
    public class CancelCustomerRequest : IReturnVoid
    {

    }
}
