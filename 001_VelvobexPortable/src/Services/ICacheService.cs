/*
 * Declares a string-keyed cache with variants scoped to a user or a customer. TryGet methods take
 * an expiry in seconds and a factory delegate for the value, and matching Expire calls drop keys
 * per site, customer or user.
 */
using System;
using System.Collections.Generic;

namespace Velvobex.Portable.Services
{
    public interface ICacheService
    {
        T TryGet<T>(string key, int cacheExpirationInSeconds, Func<T> newInstance);
        T TryGetByUser<T>(Guid user, string key, int cacheExpirationInSeconds, Func<T> newInstance);
        T TryGetByCustomer<T>(Guid customerId, string key, int cacheExpirationInSeconds, Func<T> newInstance);
        void Expire(string key);
        void ExpireForSite(string key);
        void ExpireForCustomer(Guid customerId, string key);
        void ExpireForUser(Guid user, string key);
        List<CacheKey> GetAllKeys(string pattern = null);
        CacheKey GetCacheKey(string key);
        /// <summary>
        /// Set returns a long and, like Get, has a sharedContext flag that defaults to false.
        /// </summary>
        long Set<T>(string key, int cacheExpirationInSeconds, T value, bool sharedContext = false);
        T Get<T>(string key, bool sharedContext = false);
    }
}
