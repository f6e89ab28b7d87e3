/*
 * List dialog view models that add three bindable properties to UpdateableDialogViewModel: a
 * reorientable flag, the selected entities and a footer text. Each setter stores the value and
 * raises PropertyChanged even when the value is unchanged. The non-generic class binds the entity
 * type to Entity.
 */
using System.Collections.Generic;
using Autofac;
using Velvobex.Portable.Database;
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Model.ViewModel
{
    /// <summary>
    /// List Dialog View Model
    /// </summary>
    public class ListDialogViewModel : ListDialogViewModel<Entity>
    {
        public ListDialogViewModel(ILifetimeScope lifetime) : base(lifetime)
        {
        }
    }

    public abstract class ListDialogViewModel<T> : UpdateableDialogViewModel<T> where T:class
    {
        /// <summary>
        /// Only assigning a new list raises a notification; adding or removing items in the current
        /// list does not.
        /// </summary>
        private List<object> _selectedEntities;
        /// <summary>
        /// False until a script or subclass sets it.
        /// </summary>
        private bool _reorientable = false;
        private string _footer;

        protected ListDialogViewModel(ILifetimeScope lifetime) : base(lifetime)
        {
        }

        public bool Reorientable
        {
            get
            {
                return _reorientable;
            }
            set
            {
                _reorientable = value;
                RaisePropertyChanged(()=>Reorientable);
            }
        }

        public List<object> SelectedEntities
        {
            get { return _selectedEntities; }
            set
            {
                _selectedEntities = value;
                RaisePropertyChanged(() => SelectedEntities);
            }
        }

        public string Footer
        {
            get
            {
                return _footer;
            }
            set
            {
                _footer = value;
                RaisePropertyChanged(() => Footer);
            }
        }
    }
}
