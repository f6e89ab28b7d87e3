/*
 * Keeps a stack of reusable instances per string key, so callers take one with Get and hand it
 * back with Put instead of building a new one each time. Every read and write of the key-to-stack
 * dictionary happens under a lock on that dictionary. Subclasses see stored and rejected items
 * through the two virtual hooks.
 */
using System;
using System.Collections.Generic;

namespace Velvobex.Portable.Collections
{
	/// <summary>
	/// Instance pool.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class Pool<T>
		: IDisposable
		where T : class
	{
		private bool disposed;
		/// <summary>
		/// A key gets its stack on first Get or Put; keys are never removed, not even by Clear.
		/// </summary>
		private Dictionary<string, Stack<T>> m_bag = new Dictionary<string, Stack<T>>();
		/// <summary>
		/// Max amount of objects allowed in the pool
		/// </summary>
		public int MaxCapacity = 10;

		/// <summary>
		/// Returns the most recently stored instance for the key; on an empty stack it returns the
		/// factory result, which the factory builds while the lock is held.
		/// </summary>
		public T Get(string key, Func<T> instanceFactory)
		{
			ThrowIfDisposed();
			lock (m_bag)
			{
				if (!m_bag.ContainsKey(key))
				{
					m_bag.Add(key, new Stack<T>());
				}

				if (m_bag[key].Count == 0)
				{
					return instanceFactory();
				}
				return m_bag[key].Pop();
			}
		}

		public void Put(string key, T item)
		{
			ThrowIfDisposed();
			lock (m_bag)
			{
				if (!m_bag.ContainsKey(key))
				{
					m_bag.Add(key, new Stack<T>());
				}

				// A key already holding MaxCapacity items, e.g. 10 by default, sends the eleventh
				// returned item to DisposeInstance instead of storing it.
				if (m_bag[key].Count < MaxCapacity)
				{
					m_bag[key].Push(item);
					InstanceAdded(item);
				}
				else
				{
					DisposeInstance(item);
				}
			}
		}

		public void Clear(string key)
		{
			ThrowIfDisposed();
			lock (m_bag)
			{
				if (!m_bag.ContainsKey(key)) return;
				while (m_bag[key].Count > 0)
				{
					T item = m_bag[key].Pop();
					DisposeInstance(item);
				}
				m_bag[key].Clear();
			}
		}

		/// <summary>
		/// Skips ThrowIfDisposed so Dispose can call it; the nested lock taken in Clear(key) is
		/// re-entered by the same thread.
		/// </summary>
		public void Clear()
		{
			lock (m_bag)
			{
				foreach (string key in m_bag.Keys)
				{
					Clear(key);
				}				
			}
		}

		private void ThrowIfDisposed()
		{
			if (disposed)
			{
				throw new InvalidOperationException("Pool has been disposed");
			}
		}

		protected virtual void DisposeInstance(T instance) { }
		protected virtual void InstanceAdded(T instance) { }

		/// <summary>
		/// Counts keys seen so far, not pooled instances.
		/// </summary>
		public int Count
		{
			get
			{
				ThrowIfDisposed();
				return m_bag.Count;
			}
		}

		public bool IsDisposed
		{
			get
			{
				return disposed;
			}
		}

		public void Dispose()
		{
			// Repeat calls do nothing. Clear skips ThrowIfDisposed, so disposal can run it before
			// the flag is set.
			if (disposed) return;
			Clear();
			disposed = true;
		}

		~Pool()
		{
			Dispose();
		}
	}
}
