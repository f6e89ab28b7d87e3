/*
 * Watches the payment page's navigation for the cancel and success addresses that
 * BillingDetailsViewModel.SetupPaymentMethod sends; either one sets IsWorking and goes back on the
 * dispatcher thread and returns true, while any other address returns false.
 */
using Velvobex.Portable.UI;
using Autofac;
using Velvobex.Portable.Views;

namespace Velvobex.Portable.Model.ViewModel
{
	public class BillingPaymentMethodViewModel : BrowserViewModel
	{
		public BillingPaymentMethodViewModel(IDispatcherService dispatcherService, ILifetimeScope lifetime):
		base(dispatcherService, lifetime) {
			
		}
		public override bool OnNavigating (string url)
		{
			if (url == "http://127.0.0.1/cancel") {
				DispatcherService.BeginInvoke(() => {
					IsWorking = true;
					NavigationService.Navigate(PageRedirect.NavigateBack);
				});
				return true;
			}
			if (url == "http://127.0.0.1/success") {
				DispatcherService.BeginInvoke(() => {
					IsWorking = true;
					NavigationService.Navigate (PageRedirect.NavigateBack);
				});
				return true;
			}
			return false;
		}
	}
}
