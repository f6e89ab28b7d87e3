/*
 * Stands in for a cache without storing anything: each TryGet variant ignores the user, customer,
 * key and expiration and runs the factory on every call, so callers always get a freshly built
 * value.
 */
using System;
using System.Collections.Generic;
using Velvobex.Portable.Services;

namespace Velvobex.Portable.Model.Services
{
	public class NoOpCacheService : ICacheService
	{
		/// <summary>
		/// If the factory returns null, null comes back, and nothing is remembered for later calls.
		/// </summary>
		public T TryGet<T>(string key, int cacheExpirationInSeconds, Func<T> newInstance)
		{
			return newInstance();
		}

		public T TryGetByUser<T>(Guid user, string key, int cacheExpirationInSeconds, Func<T> newInstance)
		{
			return newInstance();
		}

		public T TryGetByCustomer<T>(Guid customerId, string key, int cacheExpirationInSeconds, Func<T> newInstance)
		{
			return newInstance();
		}

		public void Expire(string key)
		{
			throw new NotImplementedException();
		}

		public void ExpireForSite(string key)
		{
			throw new NotImplementedException();
		}

		public void ExpireForCustomer(Guid customerId, string key)
		{
			throw new NotImplementedException();
		}

		public void ExpireForUser(Guid user, string key)
		{
			throw new NotImplementedException();
		}

		public List<CacheKey> GetAllKeys(string pattern = null)
		{
			throw new NotImplementedException();
		}

		public CacheKey GetCacheKey(string key)
		{
			throw new NotImplementedException();
		}

		public long Set<T>(string key, int cacheExpirationInSeconds, T value, bool sharedContext = false)
		{
			throw new NotImplementedException();
		}

		public T Get<T>(string key, bool sharedContext = false)
		{
			throw new NotImplementedException();
		}
	}
}
