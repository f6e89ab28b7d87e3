/*
 * An ObservableCollection that adds many items at once and raises one Reset instead of one event
 * per item. While the suppression flag is set, no change events go out; every event that does go
 * out is followed by a GroupCount property change. Disposing clears the items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Velvobex.Portable.Database
{
	public class RangeObservableCollection<T> : ObservableCollection<T>, IDisposable
	{
		/// <summary>
		/// While true, OnCollectionChanged raises neither the change nor the GroupCount notice.
		/// </summary>
		private bool _suppressNotification;

		public RangeObservableCollection()
		{
			MaxGroupSize = 100;
		}

		public RangeObservableCollection(IList<T> collection)
			: this(collection, true)
		{
		}

		public RangeObservableCollection(IList<T> collection, bool addItems)
			: this()
		{
			if (addItems)
			{
				AddItems(collection);
			}
		}

		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			if (!_suppressNotification)
			{
				base.OnCollectionChanged(e);
				OnPropertyChanged(new PropertyChangedEventArgs("GroupCount"));
			}
		}

		/// <summary>
		/// Adds the specified items to the end of the ObservableCollection(Of T).
		/// </summary>
		/// <param name="list">The items to add to the end of the ObservableCollection(Of T)</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="list"/> is null.</exception>
		public void AddItems(IList<T> list)
		{
			if (list == null)
			{
				throw new ArgumentNullException("list");
			}

			// The finally restores the flag even if an Add throws; the Reset then makes listeners
			// re-read the whole list, e.g. one event for 3 added items.
			try
			{
				_suppressNotification = true;
				foreach (T item in list)
				{
					Add(item);
				}
			}
			finally
			{
				_suppressNotification = false;
			}
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		public bool SuppressNotification
		{
			get { return _suppressNotification; }
			set { _suppressNotification = value; }
		}

		public int MaxGroupSize { get; set; }

		public virtual void Cleanup()
		{
			ClearItems();
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				Cleanup();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
