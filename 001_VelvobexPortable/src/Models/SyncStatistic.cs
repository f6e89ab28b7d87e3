/*
 * Per-batch, per-table sync counts. TotalChanges and RowConflicts are set separately and are not
 * summed from the received counts here.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class SyncStatistic
    {
        public Guid BatchId { get; set; }
        public string TableName { get; set; }
        public int ReceivedDeletes { get; set; }
        public int ReceivedUpdates { get; set; }
        public int ReceivedInserts { get; set; }

        public int TotalChanges { get; set; }

        public int RowConflicts { get; set; }
    }
}
