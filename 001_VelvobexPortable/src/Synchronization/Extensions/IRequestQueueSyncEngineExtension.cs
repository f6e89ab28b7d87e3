using System.Collections.Generic;

namespace Velvobex.Portable.Synchronization.Extensions
{
    /// <summary>
    /// Provides hooks into the sync flow for advanced queue inspection.
    /// </summary>
    public interface IRequestQueueSyncEngineExtension
    {
        /// <summary>
        /// Provides an opportunity to modify the starting sync state for tables being synchronized.
        /// </summary>
        /// <param name="syncEngine">Current sync engine providing hook.</param>
        /// <param name="schema">Schema the sync engine is using.</param>
        /// <param name="tablesToSync">Tables that will be synchronized by the sync engine.</param>
        void ProcessQueuedRequest(SyncEngine syncEngine, SyncSchema schema, List<SyncSchemaTable> tablesToSync);
    }
}
