/*
 * Groups the batches produced for a sync with their record counters and a batch timestamp.
 */
using Velvobex.Portable.Database;

namespace Velvobex.Portable.Synchronization
{
    public class SyncBatchSet
    {
        #region Methods

        public bool HasData()
        {
            // Returns false both when Batches is null and when it is an empty array.
            return Batches != null && Batches.Length > 0;
        }

        #endregion

        #region Props

        public SyncBatch[] Batches { get; set; }

        public int ChangeTrackingRecordsConsumed { get; set; }

        public int DataRecordsTransmitted { get; set; }

        public long BatchTimestamp { get; set; }

        #endregion
    }
}
