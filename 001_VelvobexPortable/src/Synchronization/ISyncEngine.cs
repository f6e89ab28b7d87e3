/*
 * Declares the sync engine: Start and Stop, schema upgrade, and full, system or per-table
 * synchronization in both void Begin forms and Task-returning forms. It also checks whether system
 * or customer syncs are required, counts pending local changes and resets user tables. Progress,
 * completion, failure, lost authentication and cleared flags are raised as events, while progress
 * counters and a message are exposed as properties.
 */
using Velvobex.Portable.Database;
using System;
using System.Threading.Tasks;

namespace Velvobex.Portable.Synchronization
{
    /// <summary>
    /// Centralized interface for all sync related operations.
    /// </summary>
    public interface ISyncEngine : IDisposable
    {
        #region Events

        event EventHandler<SyncEventArgs> Progress;

        event EventHandler<SyncResultEventArgs> Complete;

        event EventHandler<SyncEngineFailureEventArgs> Failure;

        event EventHandler<EventArgs> Unauthenticated;

        event EventHandler<SyncEngineFlagsEventArgs> FlagsCleared;

        #endregion Events

        #region Properties

        Guid? UserId { get; set; }

        bool ReadOnly { get; }

        int SyncProgress { get; }

        int SyncSubProgress { get; }

        string SyncMessage { get; }

        #endregion Properties

        #region Methods

        void Start();

        void Stop();

        void UpdateDatabaseSchema();

        void BeginFullSynchronize();

        void BeginSynchronize();

        void BeginSynchronize(string tableName);

        void BeginSynchronize(params string[] tableNames);

        void BeginSystemSynchronize();

        Task FullSynchronize();

        Task Synchronize();

        Task Synchronize(string tableName);

        /// <summary>
        /// Params-array overload; a call with a single table name binds to the string overload
        /// above, not this one.
        /// </summary>
        Task Synchronize(params string[] tableNames);

        Task SystemSynchronize();

        bool IsSystemSyncRequired();

        bool IsCustomerSyncRequired();

        bool HasCustomerTableChanges();

        /// <summary>
        /// Counts local data changes for one table, using a connection supplied by the caller.
        /// </summary>
        int GetLocalDataChangesCount(IEntityConnection connection, string tableName);

        void Wait();

        Task ResetUserTables(Guid? userId, Guid? lastLoggedInUser);

        #endregion Methods

        bool SupportDatabaseUpgrade { get; }

        TimeSpan ProcessedRetentionTimeSpan { get; }
    }
}
