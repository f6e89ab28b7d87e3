/*
 * Grid dialog view models that add nothing to ListDialogViewModel. The non-generic class binds the
 * entity type to Entity, and the generic one leaves it open for subclasses.
 */
using Autofac;
using Velvobex.Portable.Database;

namespace Velvobex.Portable.Model.ViewModel
{
    /// <summary>
    /// Grid Dialog
    /// </summary>
    public class GridDialogViewModel : ListDialogViewModel<Entity>
    {
        public GridDialogViewModel(ILifetimeScope lifetime)
            : base(lifetime)
        {
        }
    }

    /// <summary>
    /// Grid Dialog
    /// </summary>
    public abstract class GridDialogViewModel<T> : ListDialogViewModel<T> where T:class
    {
        protected GridDialogViewModel(ILifetimeScope lifetime)
            : base(lifetime)
        {
        }
    }
}
