/*
 * Code-behind for the billing screen: it registers itself with ReferenceCounter, sets a
 * BillingDetailsViewModel as the binding context and forwards each button click to a method on it.
 * Every handler casts BindingContext back to that view model. Replacing the context with another
 * type would make the clicks throw InvalidCastException.
 */
using System;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Model.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Velvobex.Portable.UI.Views
{
    public partial class BillingDetailsPage : ViewPage, IDisposable
    {
        public BillingDetailsPage()
        {
            InitializeComponent();
            ReferenceCounter.Register(this);

            BindingContext = new BillingDetailsViewModel(Bootstrapper.Container);
        }

        private async void RestorePurchase_Clicked(object sender, EventArgs e)
        {
            ((BillingDetailsViewModel)BindingContext).RestorePurchase();
        }

        private async void BuyPersonalLicence_Clicked(object sender, EventArgs e)
        {
            await ((BillingDetailsViewModel)BindingContext).BuyPersonal();

        }
        private void SetupPaymentMethod_Clicked(object sender, EventArgs e)
        {
            ((BillingDetailsViewModel)BindingContext).SetupPaymentMethod();
        }


        /// <summary>
        /// The flag passed to BuyBusiness separates this upgrade button (true) from the plain
        /// business purchase below (false).
        /// </summary>
        private void UpgradeToBiz_Clicked(object sender, EventArgs e)
        {
             ((BillingDetailsViewModel) BindingContext).BuyBusiness(true);
        }

        private void PurchaseBiz_Clicked(object sender, EventArgs e)
        {
            ((BillingDetailsViewModel) BindingContext).BuyBusiness(false);
        }

        /// <summary>
        /// The call is awaited inside async void, so any exception from the task is rethrown on the
        /// UI synchronization context rather than returned to a caller.
        /// </summary>
        private async void CancelAccount_Clicked(object sender, EventArgs e)
        {
            await ((BillingDetailsViewModel) BindingContext).CancelAccount();
        }

        private async void TermsAndConditions_Clicked(object sender, EventArgs e)
        {
            await ((BillingDetailsViewModel)BindingContext).ShowTermsAndConditions();
        }

        private async void PrivacyPolicy_Clicked(object sender, EventArgs e)
        {
            await ((BillingDetailsViewModel)BindingContext).ShowPrivacyPolicy();
        }
    }
}
