/*
 * Carries one numbered batch of entity stubs for a sync run, tied to a run identifier and a table,
 * along with its size in bytes.
 */
using System;
using Velvobex.Portable.Database;

namespace Velvobex.Portable.Synchronization
{
    public class SyncBatch
    {
        #region Props

        public Guid Identifier { get; set; }
        public int BatchIndex { get; set; }
        public String TableName { get; set; }
        public EntityStub[] Entities { get; set; }

        /// <summary>
        /// Size in bytes this Batch consumes
        /// </summary>
        public long Size { get; set; }

        #endregion

        #region CTOR

        public SyncBatch() { }

        /// <summary>
        /// This constructor leaves TableName null and Size 0, so callers must set those themselves
        /// if they need them.
        /// </summary>
        public SyncBatch(Guid identifier, int batchIndex, EntityStub[] entities)
        {
            this.Identifier = identifier;
            this.BatchIndex = batchIndex;
            this.Entities = entities;
        }

        #endregion
    }
}
