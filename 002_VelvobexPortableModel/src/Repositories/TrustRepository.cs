/*
 * Runs raw SQL against velvobex_Trust and velvobex_Trust_Reference to manage trust links between
 * an owner customer and a customer. A trust is requested, then authorised by its owner, and can be
 * revoked by either side. Each customer can also keep its own reference text for the link.
 * Parameters bind positionally to @p1, @p2 and so on, in argument order.
 */
using System;
using System.Collections.Generic;
using Velvobex.Portable.Database;
using Velvobex.Portable.Models;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;

namespace Velvobex.Portable.Model.Repositories
{
    public class TrustRepository : ITrustRepository
    {
        private IDatabaseFactory databaseFactory;

        public TrustRepository(IDatabaseFactory databaseFactory)
        {
            this.databaseFactory = databaseFactory;
        }

        /// <summary>
        /// Returns the links in which the customer is either side, newest first. Each name is shown
        /// as "Name (ProvisionKey)". The reference joined in is only the one created by this
        /// customer.
        /// </summary>
        public IEnumerable<Trust> GetTrustRelationships(Guid customerId)
        {
            using (var connection = databaseFactory.GetConnection())
            {
                return connection.ExecuteEntities<Trust>(new DBCommand(
@"SELECT t.*, tr.[Reference], oc.[Name] + ' (' + oc.[ProvisionKey] + ')' AS [OwnerName] , cc.[Name] + ' (' + cc.[ProvisionKey] + ')' AS [CustomerName]
FROM [velvobex_Trust] t
  INNER JOIN [velvobex_Customer] oc ON oc.[CustomerId] = t.[OwnerId]
  INNER JOIN [velvobex_Customer] cc ON cc.[CustomerId] = t.[CustomerId]
  LEFT JOIN  [velvobex_Trust_Reference] tr ON tr.[CustomerId] = t.[CustomerId] AND tr.[OwnerId] = t.[OwnerId] AND tr.[CreatorCustomerId] = @p1
WHERE (t.[CustomerId] = @p1 OR t.[OwnerId] = @p1)
ORDER BY t.[CreatedAt] DESC"
                    , customerId));
            }
        }

        /// <summary>
        /// A new row is inserted only if no unrevoked row already exists for this owner and
        /// customer pair, so repeated requests do not add duplicates.
        /// </summary>
        public void RequestTrust(Guid customerId, Guid ownerCustomerId, Guid userId)
        {
            using (var connection = databaseFactory.GetConnection())
            {
                connection.Execute(new DBCommand(
                    @"IF NOT EXISTS (SELECT 1 FROM [velvobex_Trust] WHERE [OwnerId] = @p1 AND [CustomerId] = @p2 AND [RevokedAt] IS NULL)" +
                    @"INSERT INTO [velvobex_Trust] ([OwnerId], [CustomerId], [CreatedBy], [CreatedAt]) VALUES (@p1,@p2,@p3,@p4)"
                    , ownerCustomerId, customerId, userId, DateTimeOffset.UtcNow));
            }
        }

        /// <summary>
        /// Either party can revoke. Rows that are already revoked are left unchanged, so the first
        /// revoker and time are kept.
        /// </summary>
        public void RevokeTrust(Guid customerId, Guid userId, Guid trustId)
        {
            using (var connection = databaseFactory.GetConnection())
            {
                connection.Execute(new DBCommand(
@"UPDATE [velvobex_Trust] SET [RevokedBy] = @p3, [RevokedAt] = @p4 
 WHERE [TrustId] = @p1 AND [RevokedAt] IS NULL AND ([CustomerId] = @p2 OR [OwnerId] = @p2)",
                    trustId, customerId, userId, DateTimeOffset.UtcNow));
            }
        }

        /// <summary>
        /// Only the owner can authorise, and only a trust that is still pending and not revoked.
        /// </summary>
        public void AuthorizeTrust(Guid customerId, Guid userId, Guid trustId)
        {
            using (var connection = databaseFactory.GetConnection())
            {
                connection.Execute(new DBCommand(
@"UPDATE [velvobex_Trust] SET [AuthorisedBy] = @p3, [AuthorisedAt] = @p4, [ModifiedBy] = @p3, [ModifiedAt] = @p4
 WHERE [TrustId] = @p1 AND [RevokedAt] IS NULL AND [AuthorisedAt] IS NULL AND [OwnerId] = @p2",
                    trustId, customerId, userId, DateTimeOffset.UtcNow));
            }
        }

        /// <summary>
        /// Checks one direction only: customerId must be the trusted customer and ownerCustomerId
        /// the owner, and the trust must be authorised and not revoked.
        /// </summary>
        public bool TrustExists(Guid customerId, Guid ownerCustomerId)
        {
            using (var connection = databaseFactory.GetConnection())
            {
                var count = connection.ExecuteScalarInt(new DBCommand(
                    @"SELECT COUNT(*) FROM [velvobex_Trust] WHERE [RevokedAt] IS NULL AND [AuthorisedAt] IS NOT NULL AND [CustomerId] = @p1 AND [OwnerId] = @p2"
                    , customerId, ownerCustomerId));
                return count > 0;
            }
        }

        /// <summary>
        /// The trust's modified fields are stamped only if it is active. The reference is then
        /// inserted or updated, keyed by creator, customer and owner, whether or not that stamp
        /// matched a row.
        /// </summary>
        public void UpdateTrustReference(Guid trustId, Guid userId, Guid creatorCustomerId, Guid customerId, Guid ownerId, string reference)
        {
            using (var connection = databaseFactory.GetConnection())
            {
                connection.Execute(new DBCommand(
@"UPDATE [velvobex_Trust] SET [ModifiedBy] = @p6, [ModifiedAt] = @p7 WHERE [TrustId] = @p5 AND [RevokedAt] IS NULL AND [AuthorisedAt] IS NOT NULL
IF NOT EXISTS (SELECT 1 FROM [velvobex_Trust_Reference] WHERE [CreatorCustomerId] = @p1 AND [CustomerId] = @p2 AND [OwnerId] = @p3)
INSERT INTO [velvobex_Trust_Reference] ([CreatorCustomerId], [CustomerId], [OwnerId], [Reference]) VALUES (@p1,@p2,@p3,@p4)
ELSE
UPDATE [velvobex_Trust_Reference] SET [Reference] = @p4 WHERE [CreatorCustomerId] = @p1 AND [CustomerId] = @p2 AND [OwnerId] = @p3
"
                    , creatorCustomerId, customerId, ownerId, reference, trustId, userId, DateTimeOffset.UtcNow));
            }
        }
    }
}
