/*
 * Base class for view models. It raises change notifications through the supplied dispatcher
 * service, registers each instance with ReferenceCounter, and exposes a Version string. Derived
 * classes call Set to update a backing field and notify bindings only when the value actually
 * changes. The overloads reach RaisePropertyChanged by name or by a property expression. Empty
 * virtual navigation hooks let a page's view model react to loading, refreshing, unloading and the
 * back key.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Reflection;

using Velvobex.Portable.UI;
using Velvobex.Portable.Logging;

namespace Velvobex.Portable.Views
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        protected ViewModelBase(IDispatcherService dispatcherService)
        {
            ReferenceCounter.Register(this);
            DispatcherService = dispatcherService;
            // GetType() is the derived class, so the version comes from the assembly that defines
            // the concrete view model, not this base class.
            var a = GetType().Assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true);

            this.Version = (a.Length == 0) ? (new Version(1, 0, 0, 0)).ToString() : ((AssemblyFileVersionAttribute)a.First()).Version;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IDispatcherService DispatcherService { get; private set; }
        public string Version { get; private set; }

        /// <summary>
        /// Exposes the raw delegate so derived classes can invoke it themselves without going
        /// through the dispatcher.
        /// </summary>
        protected PropertyChangedEventHandler PropertyChangedHandler
        {
            get { return this.PropertyChanged; }
        }

        public virtual void RaisePropertyChanged(string propertyName)
        {
            // The handler list is captured now. Handlers added after this call are not notified
            // for this change, and handlers removed in the meantime still are.
            var changed = this.PropertyChanged;
            if (changed != null)
            {
                // Both notifications are handed to DispatcherService.BeginInvoke instead of being
                // invoked here, so when and on which thread they run depends on that service.
                DispatcherService.BeginInvoke(() =>
                {
                    // For "Title" this raises "Item[Title]" first, then "Title".
                    changed(this, new PropertyChangedEventArgs("Item[" + propertyName + "]"));
                    changed(this, new PropertyChangedEventArgs(propertyName));
                });
            }
        }

        protected virtual void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            string propertyName = this.GetPropertyName(propertyExpression);
            this.RaisePropertyChanged(propertyName);
        }

        protected string GetPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            // Accepts only a lambda whose body is a property access, such as () => Title, which
            // yields "Title". A null expression, a body like () => a + b, or a field access throws
            // instead.
            if (propertyExpression == null)
            {
                throw new ArgumentNullException("propertyExpression");
            }

            MemberExpression memberExpression = propertyExpression.Body as MemberExpression;
            if (memberExpression == null)
                throw new ArgumentException("Invalid argument", "propertyExpression");

            PropertyInfo propertyInfo = memberExpression.Member as PropertyInfo;
            if (propertyInfo == null)
                throw new ArgumentException("Argument is not a property", "propertyExpression");

            return propertyInfo.Name;
        }

        protected bool Set<T>(Expression<Func<T>> propertyExpression, ref T field, T newValue)
        {
            // Equal values, as decided by EqualityComparer<T>.Default, leave the field alone,
            // raise nothing and return false.
            if (EqualityComparer<T>.Default.Equals(field, newValue))
                return false;

            // The field is assigned before the notification is queued, so handlers read the new
            // value.
            field = newValue;
            this.RaisePropertyChanged(propertyExpression);

            return true;
        }

        protected bool Set<T>(string propertyName, ref T field, T newValue)
        {
            // Same as the expression overload, but the name is passed on unchecked, so a wrong
            // name raises a notification for a property that does not exist.
            if (EqualityComparer<T>.Default.Equals(field, newValue))
                return false;

            field = newValue;
            this.RaisePropertyChanged(propertyName);

            return true;
        }


        //NAVIGATION
        public virtual void OnLoad(NavigationDirection direction)
        {
        }

        /// <summary>
        /// Like the other navigation hooks, this is empty by default, so derived classes override
        /// only the ones they need and need not call the base.
        /// </summary>
        public virtual void OnRefresh(NavigationDirection direction, string previousPageUrl)
        {
        }

        public virtual void OnUnload()
        {
        }

        public virtual void OnBackKeyPress(System.ComponentModel.CancelEventArgs cancelEventArgs)
        {
        }
    }
}
