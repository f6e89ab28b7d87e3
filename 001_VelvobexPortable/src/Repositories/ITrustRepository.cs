/*
 * Declares trust relationships between customers: listing them, requesting, revoking and
 * authorizing by trust id, checking whether one exists for a pair of customers, and updating a
 * trust's reference text.
 */
using System;
using System.Collections.Generic;
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Repositories
{
    public interface ITrustRepository
    {
        IEnumerable<Trust> GetTrustRelationships(Guid customerId);
        void RequestTrust(Guid customerId, Guid ownerCustomerId, Guid userId);
        void RevokeTrust(Guid customerId, Guid userId, Guid trustId);
        void AuthorizeTrust(Guid customerId, Guid userId, Guid trustId);
        bool TrustExists(Guid customerId, Guid ownerCustomerId);
        void UpdateTrustReference(Guid trustId, Guid userId, Guid creatorCustomerId, Guid customerId, Guid ownerId, string reference);
    }
}
