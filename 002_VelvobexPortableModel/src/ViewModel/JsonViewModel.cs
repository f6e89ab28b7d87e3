/*
 * Page view model that sets the page title to its first parameter once data is bound; Parameters
 * must hold at least one entry.
 */
using Velvobex.Portable.UI;

namespace Velvobex.Portable.Model.ViewModel
{
    public class JsonViewModel : BaseViewModel
    {
        public JsonViewModel(IDispatcherService dispatcherService, Autofac.ILifetimeScope lifetime) : base(dispatcherService, lifetime)
        {
        }

        protected override void OnDataBound()
        {
            base.OnDataBound();

            PageTitle = Parameters[0];
        }
    }
}
