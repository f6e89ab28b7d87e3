/*
 * Holds a captured photo as an entity binary holder, plus an untyped object in Wp8Bitmap, for a
 * photo capture page.
 */
using Autofac;
using Velvobex.Portable.UI;
using Velvobex.Portable.Database;

namespace Velvobex.Portable.Model.ViewModel
{
	public class CapturePhotoDialogViewModel: BaseViewModel
	{
		public CapturePhotoDialogViewModel(IDispatcherService dispatcherService, ILifetimeScope lifetime) : 
				base(dispatcherService, lifetime) {
		}

		public EntityBinaryHolder Image { get; set; }

		public object Wp8Bitmap { get; set; }
	}
}
