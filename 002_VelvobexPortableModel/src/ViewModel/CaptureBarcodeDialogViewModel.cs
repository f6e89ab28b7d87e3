/*
 * Holds scanned proximity data for a barcode capture page, titled on creation and shown with its
 * bottom app bar open and sticky.
 */
using Autofac;
using Velvobex.Portable.UI;
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Model.ViewModel
{
	public class CaptureBarcodeDialogViewModel: BaseViewModel
	{
		public CaptureBarcodeDialogViewModel(IDispatcherService dispatcherService, ILifetimeScope lifetime) : 
				base(dispatcherService, lifetime) {
			PageTitle = "Scan barcode";
			IsBottomAppBarSticky = true;
			IsAppBarOpen = true;
		}

		public ProximityData[] Data { get; set; }
	}
}
