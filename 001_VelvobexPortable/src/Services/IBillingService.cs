/*
 * Declares billing operations for a customer: the billing profile and payment-method setup, in-app
 * purchase handling, invoice generation, charging, refunding and cancelling, subscription and
 * licence changes, billing contact details, and turning billing off. Only some members carry the
 * Api attribute. The first SetupPaymentMethod is marked Obsolete and Api(false), while
 * SetupPaymentMethod2 has the same parameters and Api(true).
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Velvobex.Portable.Api.Attributes;
using Velvobex.Portable.Models;
using Velvobex.Portable.Models.Billing;

namespace Velvobex.Portable.Services
{
    [Api(true)]
    public interface IBillingService
    {
        [Api(true)]
        BillingDetails GetBillingProfile(Guid customerId);

        /// <summary>
        /// Obsolete makes the compiler warn at each use of this method.
        /// </summary>
        [Api(false)]
        [Obsolete]
        BillingSetup SetupPaymentMethod(Guid customerId, string successUrl, string cancelUrl);

        [Api(true)]
        BillingSetup SetupPaymentMethod2(Guid customerId, string successUrl, string cancelUrl);

        [Api(true)]
        Task<AppStorePurchaseVerificationResult> HandleInAppPurchase(Guid customerId,
            AppStorePurchase purchase, AppStoreProductInfo productInfo);

        void HandlePaidInvoice(Invoice invoice, Customer customer);

        void UpdateUserSubscription(Guid customerId, bool annual, int freeUsers, decimal monthlyUserPrice,
            decimal annualUserPrice, string monthlyUserType, string annualUserType, decimal discount, Guid userId,
            string ipAddress);

        /// <summary>
        /// The customer id is optional and defaults to null.
        /// </summary>
        void GenerateInvoices(Guid? customerId = null);

        void ChargeInvoice(Guid invoiceId);

        /// <summary>
        /// Takes a string callback for log text, and retryFailed defaults to false.
        /// </summary>
        void ChargeInvoices(Guid? customerId, Action<string> log, bool retryFailed = false);

        IList<Invoice> GetInvoices(Guid customerId);

        void ConfirmPaymentIntent(string id);

        string GetBillingEmailAddress(Guid customerId);

        string GetBillingUserName(Guid customerId);

        void SetBillingEmailAddress(Guid customerId, string emailAddress);

        void SetBillingUserFullName(Guid customerId, string fullName);

        Invoice UpdateUserLicence(Guid customerId, int newUserLicences);

        Invoice ForceEndOfTrial(Guid customerId);

        /// <summary>
        /// The count is nullable, so a customer can have no figure at all.
        /// </summary>
        int? AvailableUserLicences(Guid customerId);

        bool IsLicensedPerUser(Guid customerId);
        void RefundInvoice(Guid invoiceId, User user);

        void CancelInvoice(Guid invoiceId, User user);

        [Api(true)]
        void CancelCustomer(Guid customerId, Guid userId);

        string GetStripeCustomerId(Guid customerId);

        void SetStripeCustomerId(Guid customerId, string stripeCustomerId);

        void TurnOffBilling(Guid customerId, Guid userId);
    }
}
