/*
 * Declares sync-batch bookkeeping keyed by a batch id: a start and a finish that also take the
 * device identifier, plus per-table version statistics, per-table counts and byte sizes received
 * and sent.
 */
using System;

namespace Velvobex.Portable.Repositories
{
    public interface IServerSyncRepository
    {
        void StartBatch(Guid batchId, Guid deviceIdentifier, Guid? userId);
        void UpdateStatistics(Guid customerId, Guid batchId, string tableName, long clientDeleteVersion, long clientUpdateVersion, long clientInsertVersion, long serverDeleteVersion, long serverUpdateVersion, long serverInsertversion);
        void UpdateBatchSize(Guid batchId, long received, long sent);
        void UpdateSentStatistics(Guid customerId, Guid batchId, string tableName, int? deletes, int? updates);
        /// <summary>
        /// The counts are nullable, so a table can report some of deletes, updates and inserts
        /// without the others.
        /// </summary>
        void UpdateReceivedStatistics(Guid customerId, Guid batchId, string tableName, int? deletes, int? updates,
            int? inserts);
        void FinishBatch(Guid batchId, Guid deviceIdentifier);
    }
}
