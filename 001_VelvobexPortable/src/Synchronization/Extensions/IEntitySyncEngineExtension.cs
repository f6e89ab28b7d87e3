using Velvobex.Portable.Database;

namespace Velvobex.Portable.Synchronization.Extensions
{
    /// <summary>
    /// Event interface to listen for sync update changes prior to the final pass to the server.
    /// </summary>
    public interface IEntitySyncEngineExtension
    {
        /// <summary>
        /// Method to run against the current update being pushed to the server.
        /// </summary>
        /// <param name="syncEngine">Current sync engine pushing the update.</param>
        /// <param name="connection">Current transaction context for the sync engine.</param>
        /// <param name="operation">The local operation being performed.</param>
        /// <param name="tableSchema">The current table being processed by the sync engine.</param>
        /// <param name="entity">The current entity the sync engine is pushing to the server.</param>
        void BeforeEntitySync(SyncEngine syncEngine, IEntityConnection connection, string operation, SyncSchemaTable tableSchema, EntityStub entity);
    }
}
