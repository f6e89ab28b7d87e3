/*
 * Wraps the billing endpoints for the client. Each method passes its request object to the
 * inherited PostAsync and returns that task without awaiting it. The result type each method
 * declares matches the one named by its request class.
 */
using System.Threading.Tasks;

using Velvobex.Portable.Models.Asset;
using Velvobex.Portable.Models.Billing;

namespace Velvobex.Portable.Model.Api
{
    public class BillingApi : ClientService
    {
        // Billing

        public Task<BillingDetails> GetBillingProfile(GetBillingProfileRequest request)
        {
            return PostAsync(request);
        }

        public Task<BillingSetup> SetupPaymentMethod(SetupPaymentMethodRequest request)
        {
            return PostAsync(request);
        }

        /// <summary>
        /// Differs from SetupPaymentMethod only in its request, which carries the two URLs but no
        /// CustomerId.
        /// </summary>
        public Task<BillingSetup> SetupPaymentMethod2(SetupPaymentMethod2Request request)
        {
            return PostAsync(request);
        }

        public Task<AppStorePurchaseVerificationResult> HandleInAppPurchase(HandleInAppPurchaseRequest request)
        {
            return PostAsync(request);
        }
        /// <summary>
        /// Yields a plain Task with no result, matching the IReturnVoid marker on
        /// CancelCustomerRequest.
        /// </summary>
        public Task CancelCustomer(CancelCustomerRequest request)
        {
            return PostAsync(request);
        }
    }
}
