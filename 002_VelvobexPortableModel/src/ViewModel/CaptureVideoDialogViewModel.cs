/*
 * Holds the captured video as an entity binary holder for a video capture page; the constructor
 * only forwards to its base.
 */
using Autofac;
using Velvobex.Portable.UI;
using Velvobex.Portable.Database;

namespace Velvobex.Portable.Model.ViewModel
{
	public class CaptureVideoDialogViewModel: BaseViewModel
	{
		public CaptureVideoDialogViewModel(IDispatcherService dispatcherService, ILifetimeScope lifetime) : 
				base(dispatcherService, lifetime) {
		}

		public EntityBinaryHolder Video { get; set; }
	}
}
