/*
 * Base for pages that show a web address: Url reads the first navigation parameter, OnNavigating
 * lets subclasses claim an address, and load and unload do nothing.
 */
using Velvobex.Portable.UI;
using Autofac;
using Velvobex.Portable.Views;

namespace Velvobex.Portable.Model.ViewModel
{
	public class BrowserViewModel: BaseViewModel
	{
		public BrowserViewModel(IDispatcherService dispatcherService, ILifetimeScope lifetime):
		base(dispatcherService, lifetime) {
		}

		public string Url {
			get {
				return Parameters [0];
			}
		}

		public virtual bool OnNavigating(string url) {
			return false;
		}

		public override void OnLoad (NavigationDirection direction)
		{
		}

		public override void OnUnload ()
		{
		}
	}
}
