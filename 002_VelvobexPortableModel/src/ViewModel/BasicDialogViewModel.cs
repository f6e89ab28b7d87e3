/*
 * A dialog view model that adds nothing to its base beyond forwarding the lifetime scope.
 */
using Autofac;

namespace Velvobex.Portable.Model.ViewModel {
	public class BasicDialogViewModel : DialogViewModel {
		public BasicDialogViewModel (ILifetimeScope lifetime) : base(lifetime)
		{

		}
	}
}
