/*
 * Implements ISyncEngine with no behavior, for when synchronization should do nothing. Every
 * method returns at once: the void methods have empty bodies, the Task-returning ones hand back a
 * task that runs an empty delegate, and the queries answer false or 0. Nothing in the class raises
 * its events, so subscribers are never called. The properties hold only what callers set, or their
 * defaults.
 */
using System;

using System.Threading.Tasks;

using Autofac;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Database;
using Velvobex.Portable.Infrastructure;

namespace Velvobex.Portable.Synchronization
{
    public class NullSyncEngine : ISyncEngine
    {
        #region Constructors

        public NullSyncEngine()
        {
        }

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
        }

        #endregion

        #region Props

        public bool SupportDatabaseUpgrade
        {
            // A constant false, so callers that check this flag before calling
            // UpdateDatabaseSchema will skip it.
            get { return false; }
        }

        /// <summary>
        /// This getter-only property has no initializer and no constructor assignment, so it is
        /// always TimeSpan.Zero.
        /// </summary>
        public TimeSpan ProcessedRetentionTimeSpan { get; }

        public Guid CustomerId { get; set; }

        public Guid? UserId { get; set; }

        /// <summary>
        /// The private setters on this and the next three properties are never called here, so
        /// ReadOnly stays false, both progress values stay 0 and SyncMessage stays null.
        /// </summary>
        public bool ReadOnly { get; private set; }

        public int SyncProgress { get; private set; }

        public int SyncSubProgress { get; private set; }

        public string SyncMessage { get; private set; }

        public string[] BackgroundSyncTables { get; set; }

        #endregion

        #region Events

        public event EventHandler<SyncEventArgs> Progress;

        public event EventHandler<SyncResultEventArgs> Complete;

        public event EventHandler<SyncEngineFailureEventArgs> Failure;

        public event EventHandler<EventArgs> Unauthenticated;

        public event EventHandler<SyncEngineFlagsEventArgs> FlagsCleared;

        #endregion

        #region Public Methods

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void UpdateDatabaseSchema()
        {
        }

        public void BeginFullSynchronize()
        {
        }

        public void BeginSynchronize()
        {
        }

        public void BeginSynchronize(string tableName)
        {
        }

        public void BeginSynchronize(params string[] tableNames)
        {
        }

        public void BeginSystemSynchronize()
        {
        }

        public Task FullSynchronize()
        {
            // Task.Run puts an empty delegate on the thread pool. Awaiting the task finishes as
            // soon as that delegate has run, so callers can await it like a real sync. The other
            // Task-returning methods below work the same way.
            return Task.Run(() => { });
        }

        public Task Synchronize()
        {
            return Task.Run(() => { });
        }

        public Task Synchronize(string tableName)
        {
            return Task.Run(() => { });
        }

        public Task Synchronize(params string[] tableNames)
        {
            return Task.Run(() => { });
        }

        public Task SystemSynchronize()
        {
            return Task.Run(() => { });
        }

        public bool IsSystemSyncRequired()
        {
            // The three checks below all answer false, so nothing that depends on them will ever
            // decide a sync is needed.
            return false;
        }

        public bool IsCustomerSyncRequired()
        {
            return false;
        }

        public bool HasCustomerTableChanges()
        {
            return false;
        }

        /// <summary>
        /// Ignores both the connection and the table name and reports no pending local changes.
        /// </summary>
        public int GetLocalDataChangesCount(IEntityConnection connection, string tableName)
        {
            return 0;
        }

        /// <summary>
        /// Returns at once, because no background work is ever started that could be waited for.
        /// </summary>
        public void Wait()
        {
        }

        public Task ResetUserTables(Guid? userId, Guid? lastLoggedInUser)
        {
            return Task.Run(() => { });
        }

        public Task PerformSync(SyncRequest request)
        {
            return Task.Run(() => { });
        }

        #endregion
    }
}
