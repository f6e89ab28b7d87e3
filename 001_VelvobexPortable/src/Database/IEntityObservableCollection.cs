/*
 * Declares observable entity collections. The non-generic base raises collection and property
 * change events and exposes Groups. The generic form adds ICollection<T> and members for bulk
 * adding and creating new items, limited to reference types.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Velvobex.Portable.Database
{
    public interface IEntityObservableCollection : INotifyCollectionChanged, INotifyPropertyChanged
    {
        RangeObservableCollection<EntityGroup> Groups { get; }

        void Cleanup();
    }

    public interface IEntityObservableCollection<T> : IEntityObservableCollection, ICollection<T> where T : class
    {
        void AddItems(IList<T> entities);

        T AddNew();

        T AddNew(Action<T> callback);
    }
}
