/*
 * Keeps a local database in step with a sync service. A background worker pops queued sync
 * requests from a stack and runs each one through PerformSync, and the awaitable Synchronize
 * methods run the same path on the caller's thread. PerformSync reads device flags and the schema
 * through the communicator and may run nested system and customer syncs. ProcessData then uploads
 * local change-tracking rows in batches, downloads server batches through UpdateLocalData and
 * stores the new insert, update and delete anchors. Table health is kept in velvobex_TableState,
 * and UpdateLocalSchema builds Raw tables, change tracking, views and triggers from abstract SQL
 * builders that a database-specific subclass supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Core;
using Velvobex.Portable.Database;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization.Extensions;
using Velvobex.Portable.Synchronization.Processors;

namespace Velvobex.Portable.Synchronization
{
    /// <summary>
    /// Subclasses supply only SQL text and commands; all sequencing, state and transport logic
    /// lives in this class. Each instance owns at most one worker task at a time. The logger, the
    /// error counter and the protocol choice are static, so every instance in the process shares
    /// them.
    /// </summary>
    public abstract class SyncEngine : ISyncEngine, IDisposable
    {
        /// <summary>
        /// Suffix that turns a schema table name into its local data table name, so Orders becomes
        /// OrdersRaw. Existence checks, deletes, column additions and lookups all target TableName
        /// + TableSuffix.
        /// </summary>
        public const string TableSuffix = "Raw";
        /// <summary>
        /// Upper bound on the change-tracking records that one V2 upload pass takes from a single
        /// table. A table that reaches this bound before its counted changes run out is queued for
        /// another sync (see GetDataAndTransmitV2).
        /// </summary>
        private const int MaxChangesToProcessFromOneTable = 1000;

        private ILifetimeScope lifetimeScope;
        private IDeviceService deviceService;
        private IDatabaseFactory databaseFactory;
        private ISchemaService schemaService;
        private ISyncCommunicator communicator;
        private IConfigurationRepository configurationRepository;
        private IList<IEntitySyncEngineExtension> entitySyncExtensions;
        private IList<IPostSyncEngineExtension> postSyncExtensions;
        private IList<ITableSyncEngineExtension> tableSyncExtensions;
        private IList<IRequestQueueSyncEngineExtension> requestQueueExtensions;
        private ISettingRepository _settingRepository;

        /// <summary>
        /// Set while no top-level PerformSync is running. PerformSync waits on it and then resets
        /// it, so direct Synchronize calls and worker syncs run one at a time.
        /// </summary>
        private ManualResetEvent performingSyncSignal;
        /// <summary>
        /// Set once the worker has drained the queue. EnqueueSyncRequestFinished resets it, and
        /// Wait blocks on it.
        /// </summary>
        private ManualResetEvent performedAllOpsSignal;
        /// <summary>
        /// Wakes the worker when a request is queued or when Stop is called.
        /// </summary>
        private ManualResetEvent queueNewItemsSignal;
        /// <summary>
        /// Pending requests, popped newest first. The stack object is also the lock that guards its
        /// contents and the names that are appended to requests already on it.
        /// </summary>
        private Stack<SyncRequest> syncRequestQueue;
        private Task _syncWorkerThread;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Read by the worker loop, PerformSync and ProcessDataV2 between steps, so a stop takes
        /// effect at the next check rather than in the middle of a statement.
        /// </summary>
        private bool stop;

        private static Logger logger = Logger.GetLogger(typeof(SyncEngine));
        /// <summary>
        /// Per-process count of sync failures, keyed by exception message. PerformSync logs the
        /// full exception only the first time a message appears; after that it logs only the
        /// running count.
        /// </summary>
        private static Dictionary<string, int> reportedSyncErrors = new Dictionary<string, int>();
        /// <summary>
        /// Null until ProcessData first probes the V2 API. The result then holds for every later
        /// sync by any instance in the process.
        /// </summary>
        private static bool? V2Enabled = null;

        /// <summary>
        /// Resolves every collaborator from the lifetime scope up front. The communicator receives
        /// this engine as its ISyncEngine. The starting signal states let Wait and the first
        /// PerformSync pass at once, while the worker sleeps until a request arrives.
        /// </summary>
        protected SyncEngine(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
            databaseFactory = this.lifetimeScope.Resolve<IDatabaseFactory>();
            // The typed parameter makes the configuration repository, device service and schema
            // service resolve with the same database factory instance the engine uses.
            Parameter[] autofacParameters = { new TypedParameter(typeof(IDatabaseFactory), databaseFactory) };
            configurationRepository = this.lifetimeScope.Resolve<IConfigurationRepository>(autofacParameters);
            deviceService = this.lifetimeScope.Resolve<IDeviceService>(autofacParameters);
            schemaService = this.lifetimeScope.Resolve<ISchemaService>(autofacParameters);
            communicator = this.lifetimeScope.Resolve<ISyncCommunicator>(new TypedParameter(typeof(ISyncEngine), this));
            // Each extension list is resolved once here. When the collection is not registered, an
            // empty list is used instead, so later code only needs to check the count.
            entitySyncExtensions = this.lifetimeScope.IsRegistered<IEnumerable<IEntitySyncEngineExtension>>() ? this.lifetimeScope.Resolve<IEnumerable<IEntitySyncEngineExtension>>().ToList() : new List<IEntitySyncEngineExtension>();
            postSyncExtensions = this.lifetimeScope.IsRegistered<IEnumerable<IPostSyncEngineExtension>>() ? this.lifetimeScope.Resolve<IEnumerable<IPostSyncEngineExtension>>().ToList() : new List<IPostSyncEngineExtension>();
            tableSyncExtensions = this.lifetimeScope.IsRegistered<IEnumerable<ITableSyncEngineExtension>>() ? this.lifetimeScope.Resolve<IEnumerable<ITableSyncEngineExtension>>().ToList() : new List<ITableSyncEngineExtension>();
            requestQueueExtensions = this.lifetimeScope.IsRegistered<IEnumerable<IRequestQueueSyncEngineExtension>>() ? this.lifetimeScope.Resolve<IEnumerable<IRequestQueueSyncEngineExtension>>().ToList() : new List<IRequestQueueSyncEngineExtension>();
            _settingRepository = this.lifetimeScope.Resolve<ISettingRepository>();

            syncRequestQueue = new Stack<SyncRequest>();
            performedAllOpsSignal = new ManualResetEvent(true);
            queueNewItemsSignal = new ManualResetEvent(false);
            performingSyncSignal = new ManualResetEvent(true);
        }

        /// <summary>
        /// Re-read from the "ReadOnly" configuration value at the start and end of each
        /// PerformSync, and any casing of "true" enables it. When set, uploads are skipped and
        /// progress text gets an "RO " prefix.
        /// </summary>
        public bool ReadOnly { get; private set; }
        /// <summary>
        /// Age after which processed rows of bidirectional tables are cleaned up after sending.
        /// Every PerformSync resets it to seven days unless the configuration holds a parseable
        /// TimeSpan; for example, "3.00:00:00" gives three days.
        /// </summary>
        public TimeSpan ProcessedRetentionTimeSpan { get; private set; }
        /// <summary>
        /// Copied into every SyncInfo that GetSyncInfoForDevice builds, so a change applies from
        /// the next sync or reset onward.
        /// </summary>
        public Guid? UserId { get; set; }
        /// <summary>
        /// SyncProgress is the overall percentage: 3 to 15 during setup, then 15 plus a per-table
        /// share of 80 during transfer. SyncSubProgress is the percentage within the current
        /// table's batches.
        /// </summary>
        public int SyncProgress { get; private set; }
        public int SyncSubProgress { get; private set; }
        public string SyncMessage { get; private set; }

        /// <summary>
        /// When true, an audit table and per-customer-table audit triggers are created and rebuilt
        /// together with the change-tracking objects.
        /// </summary>
        protected abstract bool SupportAuditing { get; }

        /// <summary>
        /// UpdateLocalSchema uses this to add a schema column that is missing from a Raw table. It
        /// runs only when the Raw table existed before the schema check began.
        /// </summary>
        protected abstract DBCommand GetAddColumnCommand(SyncSchemaTable table, SyncSchemaColumn column);

        /// <summary>
        /// Must return the change-tracking counter of the local row that matches the entity's key.
        /// UpdateLocalData compares that counter with the sync's starting anchor to decide whether
        /// a downloaded update may overwrite the row.
        /// </summary>
        protected abstract DBCommand GetChangeTrackingAnchorSql(SyncSchemaTable table, EntityStub entity);

        /// <summary>
        /// Read once per table before uploading. The value is kept as that table's starting anchor
        /// for the download phase.
        /// </summary>
        protected abstract DBCommand GetStartingSyncAnchorCommand();

        /// <summary>
        /// V2 flags the change records for syncCounter as started, and the same counter is later
        /// passed to the data and cleanup commands for that chunk.
        /// </summary>
        protected abstract DBCommand GetSetSyncStartedFlagCommandV2(string tableName, long syncCounter);

        protected abstract DBCommand GetSetSyncStartedFlagCommandV1(string tableName);

        protected abstract DBCommand GetLocalDataCountCommand(string tableName);

        /// <summary>
        /// Returns the counter that bounds the next chunk of at most rows change records;
        /// GetDataToTransmitV2 passes 50.
        /// </summary>
        protected abstract DBCommand GetLocalTimestampCommand(SyncSchemaTable table, int rows);

        protected abstract DBCommand GetLocalDataCommandV1(SyncSchemaTable table);

        protected abstract DBCommand GetLocalDataCommandV2(SyncSchemaTable table, long syncCounter);

        /// <summary>
        /// Returns rows whose ChangedColumns value holds pipe-separated column names for one
        /// updated entity.
        /// </summary>
        protected abstract DBCommand GetChangedColumnsCommand(SyncSchemaTable table, Entity entity);

        /// <summary>
        /// Runs after every V1 send for a table that is not download-only, including a send with no
        /// batches.
        /// </summary>
        protected abstract DBCommand GetLocalChangesCleanupCommandV1(SyncSchemaTable table);

        protected abstract DBCommand GetLocalChangesCleanupCommandV2(SyncSchemaTable table, long syncCounter);

        /// <summary>
        /// May return null, in which case the retention cleanup is skipped.
        /// </summary>
        protected abstract DBCommand GetProcessedRecordsCleanupCommand(SyncSchemaTable table, TimeSpan processedRetentionTimeSpan);

        protected abstract DBCommand GetUploadOnlyCleanupCommandV1(SyncSchemaTable table);

        protected abstract DBCommand GetUploadOnlyCleanupCommandV2(SyncSchemaTable table, long syncCounter);

        protected abstract DBCommand GetCreateTableStateTableCommand();

        protected abstract DBCommand GetCreateAuditTableCommand();

        /// <summary>
        /// Run only when velvobex_TableState has exactly two columns, to add the fields that
        /// GetTableStates and SetTableState read and write.
        /// </summary>
        protected abstract DBCommand[] GetUpdateTableStateTableCommand();

        /// <summary>
        /// UpdateLocalSchema runs this and the other create builders that return a count through
        /// ExecuteScalarInt on every sync. A positive result is only logged as "created", so these
        /// builders must tolerate objects that already exist.
        /// </summary>
        protected abstract DBCommand GetCreateChangeTrackingTableCommand(SyncSchemaTable table);

        protected abstract DBCommand GetCreateChangeTrackingDataTableCommand(SyncSchemaTable table);

        protected abstract DBCommand GetDropChangeTrackingDataViewCommand(SyncSchemaTable table);

        protected abstract DBCommand GetDropChangeTrackingDataViewUpdateTriggerCommand(SyncSchemaTable table);

        protected abstract DBCommand GetDropChangeTrackingDataViewInsertTriggerCommand(SyncSchemaTable table);

        protected abstract DBCommand GetDropChangeTrackingDataViewDeleteTriggerCommand(SyncSchemaTable table);

        protected abstract DBCommand GetCreateAuditTriggerDataTableCommand(SyncSchemaTable table);

        protected abstract DBCommand GetDropAuditTriggerDataTableCommand(SyncSchemaTable table);

        protected abstract DBCommand GetCreateChangeTrackingDataViewCommand(SyncSchemaTable table);

        protected abstract DBCommand GetCreateChangeTrackingDataViewUpdateTriggerCommand(SyncSchemaTable table);

        protected abstract DBCommand GetCreateChangeTrackingDataViewInsertTriggerCommand(SyncSchemaTable table);

        protected abstract DBCommand GetCreateChangeTrackingDataViewDeleteTriggerCommand(SyncSchemaTable table);

        protected abstract DBCommand GetCreateChangeTrackingTableIndexCommand(SyncSchemaTable table);

        protected abstract DBCommand GetCreateIndexedColumnCommand(SyncSchemaTable table, SyncSchemaColumn column);

        /// <summary>
        /// May return null; CheckPerformanceIndices then only records the setting.
        /// </summary>
        protected abstract IList<DBCommand> GetCreatePerformanceIndexCommands();

        /// <summary>
        /// Both field-check commands must return one row per change-tracking table that lacks the
        /// field, with the table name in a "name" column.
        /// </summary>
        protected abstract DBCommand GetSyncStartedFieldCheckCommand();

        protected abstract DBCommand GetCreateSyncStartedFieldCommand(string tableName);

        protected abstract DBCommand GetSyncCounterFieldCheckCommand();

        protected abstract DBCommand GetCreateSyncCounterFieldCommand(string tableName);

        /// <summary>
        /// Called here only with forTrigger false. The p1, p2... placeholders in the generated SQL
        /// must follow the parameter order that InsertEntity, UpdateEntity and DeleteEntity build
        /// through GetValuesForColumns.
        /// </summary>
        protected abstract string GetInsertSql(SyncSchemaTable table, string tableName, bool forTrigger);

        protected abstract string GetUpdateSql(SyncSchemaTable table, string tableName, bool forTrigger);

        protected abstract string GetDeleteSql(SyncSchemaTable table, string tableName, bool forTrigger);

        /// <summary>
        /// Progress fires only when the message or the numbers change. Every event is raised inside
        /// a try/catch that swallows handler exceptions, so a failing subscriber never interrupts a
        /// sync.
        /// </summary>
        public event EventHandler<SyncEventArgs> Progress;

        public event EventHandler<SyncResultEventArgs> Complete;

        public event EventHandler<SyncEngineFailureEventArgs> Failure;

        public event EventHandler<EventArgs> Unauthenticated;

        /// <summary>
        /// Raised with the device flags that PerformSync acted on, after any forced nested syncs
        /// have finished.
        /// </summary>
        public event EventHandler<SyncEngineFlagsEventArgs> FlagsCleared;

        public virtual bool SupportDatabaseUpgrade
        {
            get { return false; }
        }

        /// <summary>
        /// Does nothing while a previous worker task is still running. Otherwise it adds missing
        /// sync fields and builds survey indexes synchronously first, so an error in either step
        /// reaches the caller before any worker exists. The worker is created as a long-running
        /// task because it spends its life blocked on wait handles.
        /// </summary>
        public void Start()
        {
            if (_syncWorkerThread == null || _syncWorkerThread.IsCanceled || _syncWorkerThread.IsCompleted || _syncWorkerThread.IsFaulted)
            {
                // Cleared before anything else, so a restart after Stop is not ended at once by
                // the old flag.
                stop = false;
                logger.Info("Sync engine started");

                UpdateChangeTrackingTables();
                CheckPerformanceIndices();

                // A token source left from an earlier run that was never cancelled is cancelled
                // and disposed before it is replaced.
                if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource.Cancel();
                    _cancellationTokenSource.Dispose();
                }

                _cancellationTokenSource = new CancellationTokenSource();
                _syncWorkerThread = new Task(SyncWorker, _cancellationTokenSource.Token, TaskCreationOptions.LongRunning);
                _syncWorkerThread.Start();
            }
        }

        /// <summary>
        /// Sets the stop flag, which stays set until the next Start, so repeated calls do nothing.
        /// Cancelling the token releases a worker blocked on a running PerformSync, and setting
        /// queueNewItemsSignal wakes a worker waiting between requests. A caller on any other
        /// thread then waits up to 60 seconds for the worker before disposing it.
        /// </summary>
        public void Stop()
        {
            if (!stop)
            {
                stop = true;
                logger.Info("Sync engine stop requested");

                _cancellationTokenSource?.Cancel();
                queueNewItemsSignal.Set();

                // On the worker itself (a flags handler run inside its sync), Stop neither waits
                // on nor disposes its own task; the worker ends when the sync returns.
                if (_syncWorkerThread != null && Task.CurrentId != _syncWorkerThread.Id)
                {
                    _syncWorkerThread.Wait(TimeSpan.FromSeconds(60));
                    _syncWorkerThread.Dispose();
                }

                logger.Info("Sync engine stopped");
            }
        }

        /// <summary>
        /// Calls UpdateLocalSchema with force true and resetAnchor false for every schema table, so
        /// views and triggers are rebuilt while anchors are kept. Does nothing when no schema is
        /// stored.
        /// </summary>
        public void UpdateDatabaseSchema()
        {
            var schema = schemaService.GetSchema();
            if (schema != null)
            {
                foreach (var table in schema.GetAllTables())
                {
                    UpdateLocalSchema(table, false, true);
                }
            }
        }

        /// <summary>
        /// The Begin methods only queue a request and return; the worker runs it later. A request
        /// already covered by one waiting in the queue is dropped.
        /// </summary>
        public void BeginFullSynchronize()
        {
            var request = new SyncRequest(SyncResourceType.AllTables);
            PushSyncRequest(request);
            EnqueueSyncRequestFinished(request);
        }

        public void BeginSynchronize()
        {
            var request = new SyncRequest(SyncResourceType.CustomerTables);
            PushSyncRequest(request);
            EnqueueSyncRequestFinished(request);
        }

        public void BeginSynchronize(string tableName)
        {
            var request = new SyncRequest(SyncResourceType.CustomTables);
            request.ResourceNames.Add(tableName);
            PushSyncRequest(request);
            EnqueueSyncRequestFinished(request);
        }

        /// <summary>
        /// All names go into one CustomTables request. An empty array still queues a request, whose
        /// names are then only the upload-only system tables that EnqueueSyncRequestFinished adds
        /// when a schema exists.
        /// </summary>
        public void BeginSynchronize(params string[] tableNames)
        {
            var request = new SyncRequest(SyncResourceType.CustomTables);
            foreach (var tableName in tableNames)
            {
                request.ResourceNames.Add(tableName);
            }
            PushSyncRequest(request);
            EnqueueSyncRequestFinished(request);
        }

        public void BeginSystemSynchronize()
        {
            var request = new SyncRequest(SyncResourceType.SystemTables);
            PushSyncRequest(request);
            EnqueueSyncRequestFinished(request);
        }

        /// <summary>
        /// A request counts as a duplicate when a queued request has the same resource type and its
        /// names include every name of the new one. For example, with CustomTables {A, B} queued, a
        /// new {A} is skipped and {A, C} is pushed. A request with no names, such as AllTables, is
        /// skipped whenever any request of its type is waiting. Only queued requests are compared,
        /// not the one currently running.
        /// </summary>
        private void PushSyncRequest(SyncRequest syncRequest)
        {
            bool duplicate;
            string requestString;
            lock (syncRequestQueue)
            {
                // Except yields the new names that the queued request lacks, so an empty result
                // means the queued request already covers them.
                duplicate =
                    syncRequestQueue.Any(
                        r => r.ResourceType == syncRequest.ResourceType && !syncRequest.ResourceNames.Except(r.ResourceNames).Any());
                if (!duplicate)
                {
                    syncRequestQueue.Push(syncRequest);
                }

                requestString = syncRequest.ToString();
            }
            if (!duplicate)
            {
                logger.Info("Enqueued {0}. SyncWorker status: {1}, queue size: {2}", requestString, _syncWorkerThread?.Status, syncRequestQueue.Count);
            }
            else
            {
                logger.Info("Skipped enqueuing duplicate {0}, Sync worker status: {1}, queue size: {2}", requestString, _syncWorkerThread?.Status, syncRequestQueue.Count);
            }
        }

        /// <summary>
        /// The awaitable variants run PerformSync directly on the caller without touching the
        /// request stack. They still wait behind any running top-level sync through
        /// performingSyncSignal.
        /// </summary>
        public async Task FullSynchronize()
        {
            logger.Info("Begin Full Synchronize");
            var request = new SyncRequest(SyncResourceType.AllTables);
            await PerformSync(request);
        }

        public async Task Synchronize()
        {
            logger.Info("Begin Synchronize");
            var request = new SyncRequest(SyncResourceType.CustomerTables);
            await PerformSync(request);
        }

        public async Task Synchronize(string tableName)
        {
            logger.Info("Begin Synchronize {0}", tableName);
            var request = new SyncRequest(SyncResourceType.CustomTables);
            request.ResourceNames.Add(tableName);
            await PerformSync(request);
        }

        public async Task Synchronize(params string[] tableNames)
        {
            var request = new SyncRequest(SyncResourceType.CustomTables);
            logger.Info("Begin Synchronize {0}", string.Join(", ", tableNames));
            foreach (var tableName in tableNames)
            {
                request.ResourceNames.Add(tableName);
            }
            await PerformSync(request);
        }

        public async Task SystemSynchronize()
        {
            logger.Info("Begin System Synchronize");
            var request = new SyncRequest(SyncResourceType.SystemTables);
            await PerformSync(request);
        }

        /// <summary>
        /// True when no schema is stored, or when a system table has no state row or is Critical or
        /// Unknown during its first sync. Pending local changes are not counted.
        /// </summary>
        public bool IsSystemSyncRequired()
        {
            return IsSyncRequired(false);
        }

        /// <summary>
        /// The "RequireCustomerSync" setting forces true unless it reads exactly "False", the text
        /// bool.ToString writes, so a missing setting (null) also returns true. Only when it reads
        /// "False" are the customer table states consulted. PerformSync writes "False" after an
        /// AllTables or CustomerTables sync.
        /// </summary>
        public bool IsCustomerSyncRequired()
        {
            return !false.ToString().Equals(_settingRepository.GetSetting("RequireCustomerSync"), StringComparison.Ordinal) || IsSyncRequired(true);
        }

        /// <summary>
        /// Unlike IsCustomerSyncRequired, this also returns true when any customer table that is
        /// not upload-only has pending local changes.
        /// </summary>
        public bool HasCustomerTableChanges()
        {
            return HasTableChanges(true, false);
        }

        /// <summary>
        /// Counts the pending local change records for one table, using the caller's connection.
        /// </summary>
        public int GetLocalDataChangesCount(IEntityConnection connection, string tableName)
        {
            return connection.ExecuteScalarInt(GetLocalDataCountCommand(tableName));
        }

        /// <summary>
        /// Blocks until the worker finds the queue empty after the latest enqueue. Returns at once
        /// if nothing has been queued since the worker last drained.
        /// </summary>
        public void Wait()
        {
            performedAllOpsSignal.WaitOne();
        }

        /// <summary>
        /// Clears customer tables and the translation table for a new user. It reloads the schema
        /// from the server, which also stores it, and asks the server how each customer table
        /// should be reset. All clearing then runs inside one ExecuteInTransaction call. Any
        /// failure is logged and rethrown.
        /// </summary>
        public async Task ResetUserTables(Guid? userId, Guid? lastLoggedInUser)
        {
            try
            {
                var info = GetSyncInfoForDevice();
                var schema = await GetSchema(info);
                using (var connection = databaseFactory.GetConnection())
                {
                    var deviceInfo = GetSyncInfoForDevice();
                    deviceInfo.UserId = userId;

                    // Reset customer tables
                    var tablesToClear = GetTablesForRequest(schema, new SyncRequest(SyncResourceType.CustomerTables));
                    // Only customer tables are described to the server; the translation table is
                    // added to the clear list after this request is built.
                    var tableData = tablesToClear.Where(c => c.IsCustomerTable).Select(t => new SyncResetData { TableName = t.TableName }).ToArray();
                    SyncResetState[] resetStates;

                    try
                    {
                        resetStates = await communicator.GetResetState(new SyncReset
                        {
                            Info = deviceInfo,
                            LastLoggedInUserId = lastLoggedInUser,
                            Tables = tableData
                        });
                    }
                    catch (Exception exception)
                    {
                        logger.Error(exception, "Error getting table reset state. Possibly server API is outdated.");
                        // An empty array means the lookup below finds no state for any table, so
                        // every table takes the full-clear path.
                        resetStates = Array.Empty<SyncResetState>();
                    }

                    connection.ExecuteInTransaction(
                        c =>
                        {
                            logger.Info("Clearing customer tables as the sync keys must have changed.");

                            var translationRequest = new SyncRequest(SyncResourceType.CustomTables);
                            translationRequest.ResourceNames.Add("velvobex_Translation");
                            // A translation table name that is missing from the schema adds
                            // nothing to the list.
                            tablesToClear.AddRange(GetTablesForRequest(schema, translationRequest));

                            foreach (var customerTable in tablesToClear)
                            {
                                OnProgress("Resetting " + customerTable.FriendlyTableName);

                                // Each table has three outcomes. A reset state with Skip leaves
                                // the table untouched. A state without Skip removes only group
                                // and/or user rows and sets all three anchors to the server's
                                // timestamp. No state at all removes every row and zeroes the
                                // anchors.
                                var reset = resetStates.Where(t => t.TableName == customerTable.TableName).FirstOrDefault();
                                if (reset != null)
                                {
                                    if (!reset.Skip)
                                    {
                                        logger.Debug("Clearing {0} using reset state.", customerTable.TableName);
                                        if (c.TableExists(customerTable.TableName + TableSuffix))
                                        {
                                            // Critical with first-sync true makes HasTableChanges
                                            // report the table until a successful sync marks it
                                            // Healthy and clears the first-sync mark.
                                            SetTableState(c, customerTable.TableName, SyncState.Critical, true);

                                            if (reset.ResetGroupData)
                                            {
                                                // Only rows with a non-null __Group are deleted;
                                                // rows whose __Group is null survive. The user
                                                // delete below works the same way on __User.
                                                c.Execute(DBQuery.DeleteFrom(customerTable.TableName + TableSuffix).Where(DBField.Field("__Group"), Compare.NotEqual, DBConst.Null()));
                                            }

                                            if (reset.ResetUserData)
                                            {
                                                c.Execute(DBQuery.DeleteFrom(customerTable.TableName + TableSuffix).Where(DBField.Field("__User"), Compare.NotEqual, DBConst.Null()));
                                            }

                                            c.SetInsertAnchorValue(customerTable.TableName, reset.Timestamp);
                                            c.SetUpdateAnchorValue(customerTable.TableName, reset.Timestamp);
                                            c.SetDeleteAnchorValue(customerTable.TableName, reset.Timestamp);
                                        }
                                    }
                                }
                                else
                                {
                                    // Unlike the reset-state path, the state is set even when the
                                    // Raw table does not exist yet.
                                    SetTableState(c, customerTable.TableName, SyncState.Critical, true);

                                    logger.Debug("Clearing {0}", customerTable.TableName);
                                    if (c.TableExists(customerTable.TableName + TableSuffix))
                                    {
                                        c.Execute(DBQuery.DeleteFrom(customerTable.TableName + TableSuffix));
                                        c.SetInsertAnchorValue(customerTable.TableName, 0);
                                        c.SetUpdateAnchorValue(customerTable.TableName, 0);
                                        c.SetDeleteAnchorValue(customerTable.TableName, 0);
                                    }
                                }
                            }
                        });
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error ResetTables");
                throw;
            }
        }

        private void ResetTable(SyncSchemaTable table)
        {
        }

        private bool IsSyncRequired(bool customerTables)
        {
            var required = false;
            if (!schemaService.HasSchema())
            {
                required = true;
            }
            else
            {
                required = HasTableChanges(customerTables, true);
            }

            logger.Debug("Is Sync Required: {0}", required);

            return required;
        }

        /// <summary>
        /// Returns true at the first table of the chosen group that has no state row, or that is
        /// Critical or Unknown during its first sync, or, when criticalOnly is false, that has
        /// pending local changes. Upload-only tables are skipped after the missing-row check, so
        /// their pending changes never count. A failed state read yields null, which is treated as
        /// a missing row for every table.
        /// </summary>
        private bool HasTableChanges(bool customerTables, bool criticalOnly)
        {
            var schema = schemaService.GetSchema();

            var triggerStates = new[] { SyncState.Critical, SyncState.Unknown };

            // Guarantees a state row for every schema table before the states are read, inserting
            // Critical first-sync rows where they are missing.
            EnsureTableStateTable(schema);

            using (var connection = databaseFactory.GetConnection())
            {
                var tableStates = GetTableStates(connection);
                foreach (var table in customerTables ? schema.GetCustomerTables() : schema.GetSystemTables())
                {
                    // SingleOrDefault throws if two state rows share a table name.
                    var tableState = tableStates == null ? null : tableStates.SingleOrDefault(s => s.TableName == table.TableName);
                    if (tableState == null)
                    {
                        return true;
                    }

                    if (table.SyncDirection == SyncDirection.UploadOnly)
                    {
                        continue;
                    }

                    // A Critical table that has already finished a sync is not reported here; only
                    // tables still on their first sync count.
                    if (triggerStates.Contains(tableState.State) && tableState.IsFirstSync)
                    {
                        return true;
                    }

                    if (!criticalOnly && (GetLocalDataChangesCount(connection, table.TableName) > 0))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Adds every upload-only system table to the request, so any queued sync also pushes those
        /// tables. Names are added under the stack lock because the request may already be on the
        /// stack where the worker can see it. performedAllOpsSignal is reset before the worker is
        /// woken, so Wait blocks until the worker next finds the queue empty.
        /// </summary>
        private void EnqueueSyncRequestFinished(SyncRequest request)
        {
            try
            {
                var schema = schemaService.GetSchema();
                if (schema != null)
                {
                    lock (syncRequestQueue)
                    {
                        foreach (var table in schema.GetSystemTables().Where(s => s.SyncDirection == SyncDirection.UploadOnly))
                        {
                            if (!request.ResourceNames.Contains(table.TableName))
                            {
                                request.ResourceNames.Add(table.TableName);
                            }
                        }
                    }
                }

                performedAllOpsSignal.Reset();
                queueNewItemsSignal.Set();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error enqueuing sync request.");
                throw;
            }
        }

        /// <summary>
        /// Synchronous threaded method that processes tasks from the queue as they arrive.
        /// </summary>
        private void SyncWorker()
        {
            // Runs until stop is set: it sleeps on queueNewItemsSignal, pops and runs requests
            // until the stack is empty, then releases Wait callers. Cancellation arrives as
            // OperationCanceledException, is logged, and the loop then sees stop and exits. Any
            // other exception is logged and the loop continues with the next wake-up.
            logger.Info("Worker thread started");

            while (!stop)
            {
                try
                {
                    queueNewItemsSignal.WaitOne();
                    // Resetting right after waking makes the next iteration block again until a
                    // new request or Stop sets the signal, and keeps a set made during the drain.
                    queueNewItemsSignal.Reset();

                    // Any() is read outside the lock, so the count is checked again under the lock
                    // before popping.
                    while (syncRequestQueue.Any())
                    {
                        logger.Debug("Request received, will process.");

                        SyncRequest request = null;
                        lock (syncRequestQueue)
                        {
                            if (syncRequestQueue.Count == 0)
                            {
                                break;
                            }

                            // Pop takes the most recently queued request, so a newer request runs
                            // before older ones that are still waiting.
                            request = syncRequestQueue.Pop();
                        }

                        if (stop)
                        {
                            break;
                        }

                        // The worker blocks on the async PerformSync with the token. Cancellation
                        // releases only this wait; the abandoned sync keeps running until it
                        // reaches a stop check.
                        PerformSync(request).Wait(_cancellationTokenSource.Token);
                    }

                    // The signal is set only when nothing is left or the engine is stopping, so
                    // Wait callers are not released while requests are still pending.
                    if (stop || syncRequestQueue.Count == 0)
                    {
                        performedAllOpsSignal.Set();
                    }
                }
                catch (OperationCanceledException)
                {
                    logger.Info("Worker thread canceled.");
                }
                catch (Exception ex)
                {
                    if (!(ex is OperationCanceledException))
                    {
                        logger.Error(ex, "Worker thread raised an unexpected exception.");
                    }
                }
            }

            logger.Info("Worker thread finished");
        }

        /// <summary>
        /// Performs the sync operation and reports progress back via events
        /// </summary>
        private async Task PerformSync(SyncRequest request, bool internalSync = false)
        {
            // Top-level calls (internalSync false) hold performingSyncSignal for their whole run.
            // The nested syncs started for device flags pass true and skip it, because the outer
            // call has already reset it and waiting on it would block forever. Exceptions from the
            // device-info step onward are reported through Progress and Failure and logged, but
            // not rethrown.
            if (!internalSync)
            {
                performingSyncSignal.WaitOne();
            }

            try
            {
                if (!internalSync)
                {
                    performingSyncSignal.Reset();
                }

                logger.Debug("Sync requested: {0}", request);

                ReadOnly = "true".Equals(configurationRepository.GetValue("ReadOnly"), StringComparison.OrdinalIgnoreCase);
                ProcessedRetentionTimeSpan = new TimeSpan(7, 0, 0, 0);

                var timespan = configurationRepository.GetValue("ProcessedRetentionTimeSpan");
                if (!string.IsNullOrWhiteSpace(timespan) && TimeSpan.TryParse(timespan, out var processedRetention))
                {
                    ProcessedRetentionTimeSpan = processedRetention;
                }

                OnProgress("Getting device info.", 3);

                try
                {
                    var syncInfo = GetSyncInfoForDevice();

                    OnProgress("Asserting device validity.", 5);

                    // The flags request also reports local per-table change counts and anchors.
                    // Its result decides authorization and any forced work.
                    var syncOptions = await GetDeviceFlags(syncInfo.DeviceIdentifier);

                    SyncSchema schema;
                    // The schema is fetched from the server and stored for system-table requests
                    // or when none is stored; otherwise the stored copy is used.
                    if (request.ResourceType == SyncResourceType.SystemTables || !schemaService.HasSchema())
                    {
                        schema = await GetSchema(syncInfo);
                    }
                    else
                    {
                        schema = schemaService.GetSchema();
                    }

                    if (!internalSync)
                    {
                        // Force-system-sync or kill-database: the stored schema is reapplied to
                        // every table with no forced rebuild and no anchor reset. A nested system
                        // sync then runs, and it reloads the schema from the server because its
                        // request is SystemTables.
                        if (syncOptions.IsDeviceFlagSet(DeviceFlags.ForceSystemSync) || syncOptions.IsDeviceFlagSet(DeviceFlags.KillDatabase))
                        {
                            schema = schemaService.GetSchema();
                            schemaService.SetSchema(schema);
                            foreach (var table in schema.GetAllTables())
                            {
                                UpdateLocalSchema(table, false, false);
                            }

                            await PerformSync(new SyncRequest(SyncResourceType.SystemTables), true);
                            if (stop)
                            {
                                return;
                            }
                        }

                        // Any of the three force flags also triggers a nested customer sync, which
                        // runs after the system sync when both apply.
                        if (syncOptions.IsDeviceFlagSet(DeviceFlags.ForceSystemSync) || syncOptions.IsDeviceFlagSet(DeviceFlags.ForceCustomerSync) || syncOptions.IsDeviceFlagSet(DeviceFlags.KillDatabase))
                        {
                            await PerformSync(new SyncRequest(SyncResourceType.CustomerTables), true);
                            if (stop)
                            {
                                return;
                            }
                        }

                        // Raised once per top-level sync whenever the server returned any flag,
                        // after the nested work.
                        if (syncOptions.DeviceFlags != DeviceFlags.None)
                        {
                            OnFlagsCleared(syncOptions.DeviceFlags);
                        }

                        // With kill, kill-confirmed, force-all or force-system set, the requested
                        // sync itself is skipped. When force-customer is the only flag, the
                        // original request still runs after the nested customer sync.
                        if (stop || syncOptions.IsDeviceFlagSet(DeviceFlags.KillDatabase) || syncOptions.IsDeviceFlagSet(DeviceFlags.KillConfirmed) || syncOptions.IsDeviceFlagSet(DeviceFlags.ForceAllSync) || syncOptions.IsDeviceFlagSet(DeviceFlags.ForceSystemSync))
                        {
                            return;
                        }
                    }

                    // Authorization is checked after the flag handling. Each nested sync fetches
                    // flags again and stops at this same check on its own.
                    if (!syncOptions.IsAuthorized)
                    {
                        OnProgress("Unauthorized", 0, 0);
                        logger.Warn("Unauthorized");

                        // Unauthenticated subscribers are notified only from here, after the
                        // progress text has been set to Unauthorized.
                        OnUnauthenticated();

                        return;
                    }

                    logger.Debug("Processing");

                    OnProgress("Processing.", 6);

                    if (stop)
                    {
                        return;
                    }

                    // An empty table list skips the transfer, the RequireCustomerSync update and
                    // Complete, but post-sync extensions still run.
                    var tables = GetTablesForRequest(schema, request);
                    if (tables.Any())
                    {
                        // The internal flag is passed on so that, during nested syncs, a table
                        // failure in the upload phase is logged and skipped instead of aborting
                        // the run.
                        var result = await Synchronize(schema, syncInfo, tables, internalSync);
                        if (request.ResourceType == SyncResourceType.AllTables || request.ResourceType == SyncResourceType.CustomerTables)
                        {
                            _settingRepository.SetSetting("RequireCustomerSync", false.ToString());
                        }

                        OnProgress($"Complete: Total: {result.Changes}, I: {result.Inserted}, U: {result.Updated}, D: {result.Deleted}", 0, 0);

                        OnComplete(result);
                    }

                    logger.Debug("Executing post sync extensions");

                    ReadOnly = "true".Equals(configurationRepository.GetValue("ReadOnly"), StringComparison.OrdinalIgnoreCase);
                    // Extensions run in order. The first one that throws stops the rest, and the
                    // error is only logged.
                    if (postSyncExtensions?.Count > 0)
                    {
                        try
                        {
                            foreach (var postSyncExtension in postSyncExtensions)
                            {
                                postSyncExtension.PostSync(this);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Failed to execute post sync extensions.");
                        }
                    }

                    logger.Debug("Finished");
                }
                catch (Exception ex)
                {
                    OnProgress("Failure", 0, 0);
                    OnFailure(ex);

                    // Errors are grouped by message text. The first occurrence is logged with its
                    // exception; later ones log only the message and a count. For example, a third
                    // identical message logs "3 occurrences reported since start".
                    var msg = ex.Message;
                    if (reportedSyncErrors.TryGetValue(msg, out var count))
                    {
                        count++;
                        reportedSyncErrors[msg] = count;
                        logger.Error(null, "Sync error {0}, {1} occurrences reported since start", ex.Message, count);
                        return;
                    }

                    logger.Error(ex, "Failed to complete sync. " + ex.Message);
                    reportedSyncErrors.Add(msg, 1);
                }
            }
            finally
            {
                // Releases the next waiting top-level sync even when this one returned early or
                // failed.
                if (!internalSync)
                {
                    performingSyncSignal.Set();
                }
            }
        }

        /// <summary>
        /// Each call creates a fresh BatchId. PerformSync calls this once, so every batch uploaded
        /// in one sync shares an identifier that differs from other syncs.
        /// </summary>
        private SyncInfo GetSyncInfoForDevice()
        {
            var deviceInfo = deviceService.GetDeviceInfo();
            return new SyncInfo { DeviceIdentifier = deviceInfo.Identifier, DeviceType = deviceInfo.ClientType, DeviceName = deviceInfo.Name, DeviceVersion = deviceInfo.Version, UserId = UserId, BatchId = Guid.NewGuid() };
        }

        /// <summary>
        /// Builds the table list for a request. It starts from the list for the resource type, adds
        /// each named table found in the schema that is not already present, in request order, and
        /// ignores unknown names. Request-queue extensions then receive the list, and the method
        /// returns whatever the list holds after they run.
        /// </summary>
        private List<SyncSchemaTable> GetTablesForRequest(SyncSchema schema, SyncRequest request)
        {
            if (request.Processed)
            {
                // A request marked Processed yields no tables, so PerformSync skips the transfer
                // for it.
                return new List<SyncSchemaTable>();
            }

            IEnumerable<SyncSchemaTable> tables = null;

            switch (request.ResourceType)
            {
                case SyncResourceType.AllTables:
                    tables = schema.GetAllTables();
                    break;
                case SyncResourceType.CustomerTables:
                    tables = schema.GetCustomerTables();
                    break;
                case SyncResourceType.SystemTables:
                    tables = schema.GetSystemTables();
                    break;
                case SyncResourceType.CustomTables:
                    // CustomTables starts empty; its tables come only from the named resources.
                    tables = new List<SyncSchemaTable>();
                    break;
                default:
                    throw new ArgumentOutOfRangeException("request", "Unknown resource type " + request.ResourceType);
            }

            var returnTables = tables.ToList();

            foreach (var tableName in request.ResourceNames)
            {
                var table = schema.GetTable(tableName);
                // Contains compares the schema's table objects, so a table named twice, or already
                // in the base list, is added only once.
                if (table != null && !returnTables.Contains(table))
                {
                    returnTables.Add(table);
                }
            }

            if (requestQueueExtensions?.Count > 0)
            {
                foreach (var requestQueueExtension in requestQueueExtensions)
                {
                    requestQueueExtension.ProcessQueuedRequest(this, schema, returnTables);
                }
            }

            return returnTables;
        }

        /// <summary>
        /// Posts the two starting progress steps, 10 and 15, before ProcessData chooses the
        /// protocol.
        /// </summary>
        private Task<SyncChangesResult> Synchronize(SyncSchema schema, SyncInfo info, List<SyncSchemaTable> tables, bool isInternalSync)
        {
            OnProgress("Initializing Sync", 10);

            //-----------------------------
            // Get data to transmit

            OnProgress("Getting local data to send", 15);

            return ProcessData(schema, info, tables, isInternalSync);
        }

        /// <summary>
        /// Fetching always stores the schema locally, so later HasSchema and GetSchema calls see
        /// the server's copy.
        /// </summary>
        private async Task<SyncSchema> GetSchema(SyncInfo syncInfo)
        {
            var schema = await communicator.GetSchema(syncInfo);
            schemaService.SetSchema(schema);
            return schema;
        }

        /// <summary>
        /// For each schema table that exists locally, the report holds the pending change count,
        /// the three anchors and the last sync begin and end. A table whose read fails is left out.
        /// Any other failure leaves the table info unset, so only the device identifier is sent.
        /// Errors from the communicator call are not caught here and reach PerformSync's handler.
        /// </summary>
        private async Task<SyncOptions> GetDeviceFlags(Guid deviceId)
        {
            var deviceInfo = new SyncDeviceInfo();
            deviceInfo.DeviceIdentifier = deviceId;

            try
            {
                var tableInfo = new List<SyncDeviceTableInfo>();
                var tableInfoV2 = new List<SyncDeviceTableInfoV2>();
                var schema = schemaService.GetSchema();

                if (schema != null)
                {
                    using (var connection = databaseFactory.GetConnection())
                    {
                        foreach (var table in schema.Tables)
                        {
                            try
                            {
                                // The existence check uses the plain table name, without the Raw
                                // suffix.
                                if (!connection.TableExists(table.TableName))
                                {
                                    continue;
                                }

                                tableInfo.Add(
                                    new SyncDeviceTableInfo
                                    {
                                        TableName = table.TableName,
                                        Changes = GetLocalDataChangesCount(connection, table.TableName),
                                        InsertVersion = connection.GetInsertAnchorValue(table.TableName),
                                        UpdateVersion = connection.GetUpdateAnchorValue(table.TableName),
                                        DeleteVersion = connection.GetDeleteAnchorValue(table.TableName)
                                    });

                                tableInfoV2.Add(
                                   new SyncDeviceTableInfoV2
                                   {
                                       TableName = table.TableName,
                                       LastSyncBegin = connection.GetLastSyncBeginValue(table.TableName),
                                       LastSyncEnd = connection.GetLastSyncEndValue(table.TableName)
                                   });

                            }
                            catch
                            {
                                // A table whose counts or anchors cannot be read is dropped from
                                // the report rather than failing the flags call.
                                continue;
                            }
                        }
                    }

                    deviceInfo.TableInfo = tableInfo.ToArray();
                    deviceInfo.TableInfoV2 = tableInfoV2.ToArray();
                }
            }
            catch
            {
                // Ignore errors as we're only reporting on the sync state. A first sync would not have data.
            }

            var flags = await communicator.GetDeviceFlags(deviceInfo);

            return flags;
        }


        #region Data Upload via Service V3
        /// <summary>
        /// Chooses the upload and download protocol once per process by sending an empty
        /// PrepareSyncV2 request. Success, or any exception that is not an HttpRequestException,
        /// selects V2. An HttpRequestException whose message contains "404" selects V1, and any
        /// other HTTP error selects V2. The choice is kept in the static field and never probed
        /// again.
        /// </summary>
        private async Task<SyncChangesResult> ProcessData(SyncSchema schema, SyncInfo info, List<SyncSchemaTable> tables, bool isInternalSync)
        {
            if (V2Enabled == null)
            {
                try
                {

                    // The probe carries empty info and table data; only whether the call succeeds
                    // matters.
                    await communicator.PrepareSyncV2(new SyncData { Info = new SyncInfo(), Table = new SyncTableData() });
                    V2Enabled = true;
                }
                catch (HttpRequestException e)
                {
                    V2Enabled = !e.Message.Contains("404");
                    logger.Error(e, "Error contacting sync API V2. Fallback to V1: {0}", !V2Enabled);
                }
                catch
                {
                    V2Enabled = true;
                }

            }

            if (V2Enabled.Value)
            {
                return await ProcessDataV2(schema, info, tables, isInternalSync);
            }
            else
            {
                return await ProcessDataV1(schema, info, tables, isInternalSync);
            }
        }

        /// <summary>
        /// Uploads a table in chunks of up to 50 change records. The loop stops once it has
        /// consumed as many records as were counted before starting, once it hits the 1000-record
        /// ceiling, or once a chunk comes back empty. FurtherSyncRequired is set only when the
        /// ceiling stopped the loop before the counted total. For example, 2500 pending changes
        /// stop after 20 chunks at 1000 and ask for another sync; exactly 1000 reach both limits
        /// together, so no follow-up is queued.
        /// </summary>
        private async Task<DataTransmissionResult> GetDataAndTransmitV2(int tableIndex, decimal tableProgress, SyncInfo info, SyncChangesResult result, SyncSchemaTable table, int limitChangesTo)
        {
            var transmissionResult = new DataTransmissionResult();

            while (true)
            {
                // -------------------------------------------------------------
                // This wil retrieve up to 50 change tracking records from the table and encode them in batches stored in memory in
                // the returned object. They will be then be transmitted to the service layer. 50 is hard coded, as when transmitting with default device communication
                // settings (recommmended), it will transmit all 50 at a time. If this is changed to something else, it will have to page rows.
                // 

                var data = GetDataToTransmitV2(result, table, 50);

                // Each chunk is sent and its cleanup commands run before the next chunk is read.
                await SendChangesV2(tableIndex, tableProgress, info, data.Batches, table, data.BatchTimestamp);

                transmissionResult.ChangeTrackingRecordsConsumed += data.ChangeTrackingRecordsConsumed;
                transmissionResult.DataRecordsTransmitted += data.DataRecordsTransmitted;

                // -------------------------------------------------------------
                var reachedArtificalLimit = transmissionResult.ChangeTrackingRecordsConsumed >= limitChangesTo;
                var reachedMaximumConsumption = transmissionResult.ChangeTrackingRecordsConsumed >= MaxChangesToProcessFromOneTable;
                if (reachedArtificalLimit || reachedMaximumConsumption)
                {
                    transmissionResult.FurtherSyncRequired = reachedMaximumConsumption && !reachedArtificalLimit;

                    break;
                }
                else if (data.ChangeTrackingRecordsConsumed == 0)
                {
                    // An empty chunk ends the loop even if neither limit has been reached.
                    break;
                }
            }

            return transmissionResult;
        }

        /// <summary>
        /// Reads one chunk. The timestamp command picks the counter that bounds at most rows change
        /// records; the started flag is set with that counter, and the data command reads the
        /// changed rows for it. ChangeTrackingRecordsConsumed is the row count before filtering and
        /// DataRecordsTransmitted the count after, so a chunk whose rows were all filtered out
        /// still advances the caller's loop.
        /// </summary>
        private SyncBatchSet GetDataToTransmitV2(SyncChangesResult result, SyncSchemaTable table, int rows)
        {
            EntityCollection changedData;
            int changes;
            long anchor;
            SyncBatch[] batches;

            // Steps:
            // Create a get data command
            // Execute the command and get changed entities to transmit > sending.
            // Process post send housecleaning.
            using (var connection = databaseFactory.GetConnection())
            {
                // One counter value is read first and given to the flag, data and later cleanup
                // commands, so all of them work with the same value.
                anchor = connection.ExecuteScalar<long>(GetLocalTimestampCommand(table, rows));

                connection.Execute(GetSetSyncStartedFlagCommandV2(table.TableName, anchor));

                logger.Debug($"Syncing table {table.TableName} from timestamp: {anchor}.");

                var syncCommand = GetLocalDataCommandV2(table, anchor);
                var clientProcessors = SyncProcessorHelper.GetClientColumnProcessorsForTable(lifetimeScope, table);

                changedData = connection.ExecuteEntities(syncCommand);
                changes = changedData.Count;

                // De-duplicate deletions if they exist
                foreach (var entity in changedData.ToArray())
                {
                    // When a row is a delete, inserts and updates with the same primary key are
                    // dropped so that only the delete is sent. Matching narrows the non-delete
                    // rows by one primary-key column at a time, comparing values with Equals. For
                    // example, an insert and a delete for Id 7 leave only the delete.
                    if ((string)entity["SYS_CHANGE_OPERATION"] == "D")
                    {
                        var allOtherRowsExceptDeletions = changedData.Where(e => (string)e["SYS_CHANGE_OPERATION"] != "D");
                        var matching = table.PrimaryKeyColumns.Aggregate(allOtherRowsExceptDeletions, (current, column) => current.Where(e => e[column.ColumnName].Equals(entity[column.ColumnName]))).ToList();
                        if (matching.Any())
                        {
                            foreach (var item in matching)
                            {
                                for (int i = changedData.Count - 1; i >= 0; i--)
                                {
                                    // The row is compared by reference, so only the matched object
                                    // is removed, not other rows with equal values.
                                    if (changedData[i] == item && !changedData[i]["SYS_CHANGE_OPERATION"].Equals("D"))
                                    {
                                        changedData.RemoveAt(i);
                                    }
                                }
                            }
                        }
                    }
                }

                // For updates SYS_CHANGE_CHANGED_COLUMNS will return a pipe separated list of column names that changed.
                foreach (var entity in changedData.ToArray())
                {
                    if ((string)entity["SYS_CHANGE_OPERATION"] == "U")
                    {
                        var columnsChanged = connection.ExecuteEntities(GetChangedColumnsCommand(table, entity));
                        // The fragments from all returned rows are joined, split on '|', and
                        // cleared of duplicates and blanks. For example, a single value
                        // "Name|Price|" gives Name and Price. An empty result means nothing
                        // changed, and the update is dropped from the chunk.
                        var changedColumns = string.Join("", columnsChanged.Select(e => (string)e["ChangedColumns"])).Split('|').Distinct().Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
                        if (!changedColumns.Any())
                        {
                            // Remove update from the collection
                            for (int i = changedData.Count - 1; i >= 0; i--)
                            {
                                if (changedData[i] == entity && changedData[i]["SYS_CHANGE_OPERATION"].Equals("U"))
                                {
                                    changedData.RemoveAt(i);
                                }
                            }
                        }
                        else
                        {
                            // Columns outside the changed list are removed, so the server receives
                            // the key plus changed values only. __UpdateTimestamp and any column a
                            // client processor adds to this list are always kept.
                            List<string> columnsToNotNull = new List<string> { "__UpdateTimestamp" };
                            foreach (var clientProcessor in clientProcessors)
                            {
                                clientProcessor.AddChangedColumnExclusions(columnsToNotNull);
                            }

                            foreach (var column in table.NonPrimaryKeyColumns)
                            {
                                if (!changedColumns.Contains(column.ColumnName) && !columnsToNotNull.Contains(column.ColumnName))
                                {
                                    entity.RemoveValue(column.ColumnName);
                                }
                            }
                        }
                    }

                    // Every remaining row, deletes and inserts included, is tagged with the table
                    // name and passed through each client processor before it is sent.
                    entity.SetTableName(table.TableName);

                    if (clientProcessors.Any())
                    {
                        foreach (var clientProcessor in clientProcessors)
                        {
                            clientProcessor.ProcessEntityForServer(connection, entity);
                        }
                    }
                }
            }

            logger.Debug("Getting data to transmit for table {0}", table.TableName);

            // The change count recorded in the result is the number of rows left after both
            // filters.
            result.IncrementChanges(table, changedData.Count);

            logger.Debug("Found {0} rows.", changedData.Count);


            batches = changedData.GetBatches(Guid.Empty, 128 * 1024);

            logger.Debug("{0} batches returned.", batches.Length);

            // BatchTimestamp carries the counter so that SendChangesV2 passes the same value to
            // its cleanup commands.
            return new SyncBatchSet { Batches = batches, BatchTimestamp = anchor, ChangeTrackingRecordsConsumed = changes, DataRecordsTransmitted = changedData.Count };
        }
        #endregion

        #region Data Upload via Service V2
        /// <summary>
        /// Generates batches from all data to be transmitted to the service. This is legacy once because we are not grabbing a discreet
        /// thread of change from change tracking but all changes in one big junk and then computing batches from each band.
        /// </summary>
        /// <param name="result"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        private SyncBatch[] GetDataToTransmitV1(SyncChangesResult result, SyncSchemaTable table)
        {
            // Reads all pending changes for the table in one query, so V1 has no per-pass limit.
            // It applies the same delete de-duplication and changed-column trimming as V2, except
            // that only __UpdateTimestamp is kept beyond the changed columns and no client
            // processors run.
            var getDataToTransmit = GetLocalDataCommandV1(table);
            EntityCollection entities;
            SyncBatch[] batches;

            using (var connection = databaseFactory.GetConnection())
            {
                entities = connection.ExecuteEntities(getDataToTransmit);

                // De-duplicate deletions if they exist
                foreach (var entity in entities.ToArray())
                {
                    if ((string)entity["SYS_CHANGE_OPERATION"] == "D")
                    {
                        var allOtherRowsExceptDeletions = entities.Where(e => (string)e["SYS_CHANGE_OPERATION"] != "D");
                        var matching = table.PrimaryKeyColumns.Aggregate(allOtherRowsExceptDeletions, (current, column) => current.Where(e => e[column.ColumnName].Equals(entity[column.ColumnName]))).ToList();
                        if (matching.Any())
                        {
                            foreach (var item in matching)
                            {
                                for (int i = entities.Count - 1; i >= 0; i--)
                                {
                                    if (entities[i] == item && !entities[i]["SYS_CHANGE_OPERATION"].Equals("D"))
                                    {
                                        entities.RemoveAt(i);
                                    }
                                }
                            }
                        }
                    }
                }

                // De-duplicate updates
                foreach (var entity in entities.ToArray())
                {
                    if ((string)entity["SYS_CHANGE_OPERATION"] == "U")
                    {
                        var columnsChanged = connection.ExecuteEntities(GetChangedColumnsCommand(table, entity));
                        var changedColumns = string.Join("", columnsChanged.Select(e => (string)e["ChangedColumns"])).Split('|').Distinct().Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
                        if (!changedColumns.Any())
                        {
                            // Remove update from the collection
                            for (int i = entities.Count - 1; i >= 0; i--)
                            {
                                if (entities[i] == entity && entities[i]["SYS_CHANGE_OPERATION"].Equals("U"))
                                {
                                    entities.RemoveAt(i);
                                }
                            }

                            // A dropped update skips SetTableName because it will not be sent.
                            continue;
                        }

                        foreach (var column in table.NonPrimaryKeyColumns)
                        {
                            if (!changedColumns.Contains(column.ColumnName) && column.ColumnName != "__UpdateTimestamp")
                            {
                                entity.RemoveValue(column.ColumnName);
                            }
                        }
                    }

                    entity.SetTableName(table.TableName);
                }
            }

            logger.Debug("Getting data to transmit for table {0}", table.TableName);

            result.IncrementChanges(table, entities.Count);

            logger.Debug("Found {0} rows.", entities.Count);

            batches = entities.GetBatches(Guid.Empty, 128 * 1024);

            logger.Debug("{0} batches returned.", batches.Length);

            return batches;
        }
        #endregion

        /// <summary>
        /// Deletes, in a transaction, the Raw-table rows stamped with one temp key. A ']' in the
        /// name is doubled to stay inside the bracketed identifier, and the key is passed as a
        /// parameter.
        /// </summary>
        public void ClearTempTable(string tempKey, string tableName)
        {
            using (var connection = databaseFactory.GetConnection())
            {
                connection.ExecuteInTransaction(c =>
                {
                    c.Execute($"DELETE FROM [{tableName?.Replace("]", "]]")}{TableSuffix}] WHERE [__TempKey] = @tempKey", new { tempKey = tempKey });
                });
            }
        }

        /// <summary>
        /// Downloads one table's rows for the given filters into its Raw table, stamps each with
        /// tempKey, and blocks the caller until done. An empty tempKey throws before any work
        /// starts. Rows already stamped with the key are cleared just before the first batch is
        /// written, so a response with no batches leaves earlier temp rows in place.
        /// </summary>
        public void SyncTempTable(string tempKey, string tableName, SyncFilter filters = null)
        {
            if (string.IsNullOrWhiteSpace(tempKey))
            {
                throw new InvalidOperationException("TempKey must be supplied.");
            }

            // StartNew with an async lambda returns a task of a task; Unwrap makes GetResult wait
            // for the inner work and rethrow its exception on the caller.
            new TaskFactory(CancellationToken.None, TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default).StartNew(async () =>
            {
                // Waiting first keeps the temp download from starting while queued syncs are still
                // pending.
                Wait();

                var info = GetSyncInfoForDevice();
                // StartSync comes before the try, so FinishSync is not sent when StartSync itself
                // fails.
                await communicator.StartSync(info);

                try
                {
                    var tempRequests = new List<SyncTempData>();
                    tempRequests.Add(new SyncTempData
                    {
                        Info = info,
                        Table = new SyncTableData { TableName = tableName },
                        Filters = filters,
                    });

                    if (tempRequests.Any())
                    {
                        // Only the response entry whose table matches tableName is used;
                        // SingleOrDefault throws if there are two.
                        var responses = communicator.PrepareTempSync(tempRequests.ToArray());
                        responses.Wait();
                        var batchResponse = responses.Result.SingleOrDefault(r => r.Table == tableName);
                        if (batchResponse != null)
                        {
                            if (batchResponse.TotalBatches > 0)
                            {
                                // A stored schema is used when one exists; otherwise the schema is
                                // fetched and stored.
                                var schema = schemaService.HasSchema() ? schemaService.GetSchema() : await GetSchema(info);
                                var result = new SyncChangesResult();
                                result.IsAuthorized = true;
                                var syncTable = schema.GetTable(tableName);
                                for (int batchNumber = 0; batchNumber < batchResponse.TotalBatches; batchNumber++)
                                {
                                    if (batchNumber == 0)
                                    {
                                        ClearTempTable(tempKey, syncTable.TableName);
                                    }

                                    var batchData = await communicator.GetSyncBatch(syncTable, batchResponse, batchNumber);
                                    if (batchData.Any())
                                    {
                                        // Passes 0 as the starting anchor and passes the key, so
                                        // UpdateLocalData stamps __TempKey on every row.
                                        UpdateLocalData(syncTable, 0, result, batchData, tempKey);
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    await communicator.FinishSync(info);
                }
            }).Unwrap().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Legacy protocol in two phases. Upload: each table is marked Syncing, its starting anchor
        /// and stored anchors are read, its schema is updated, it is flagged as started, pre-sync
        /// SQL runs and all pending changes are sent. Download: server table states drop tables
        /// with nothing newer, batches are prepared for the rest, and every table then downloads,
        /// runs post-sync work and is marked Healthy. An upload failure marks the table Critical
        /// and aborts a top-level sync; an internal sync only logs it.
        /// </summary>
        private async Task<SyncChangesResult> ProcessDataV1(SyncSchema schema, SyncInfo info, List<SyncSchemaTable> tables, bool isInternalSync)
        {
            await communicator.StartSync(info);

            int tableIndex = 0;
            // Each table gets three progress slots of 80/(3n) percent on top of the 15 already
            // reported. With 4 tables a slot is about 6.67. tableIndex rises once per table while
            // uploading and twice while downloading, ending at 12, so the last step reports 15 +
            // 80 = 95.
            decimal tableProgress = 80 / (decimal)(3 * tables.Count());
            EnsureTableStateTable(schema);
            var syncResult = new SyncChangesResult();
            syncResult.IsAuthorized = true;
            var dataTablesToSync = new List<SyncData>();
            var startingAnchors = new Dictionary<SyncSchemaTable, long>();

            foreach (var syncTable in tables)
            {
                try
                {
                    using (var connection = databaseFactory.GetConnection())
                    {
                        // The begin time is written before any other step, so GetDeviceFlags can
                        // report that a sync started even if the table later fails.
                        connection.SetBeginSyncValue(syncTable.TableName);

                        // Set details table details (anchors, columns) into a SyncSchemaTable object.
                        SetTableState(connection, syncTable.TableName, SyncState.Syncing);
                        var dataToSync = new SyncData { Info = info };
                        var batches = new SyncBatch[] { };

                        var tableData = new SyncTableData();
                        tableData.TableName = syncTable.TableName;
                        tableData.InsertVersion = 0;
                        tableData.UpdateVersion = 0;
                        tableData.DeleteVersion = 0;

                        dataToSync.Table = tableData;

                        // Starting Anchor

                        // Get current change tracking server timestamp
                        var startingAnchor = connection.ExecuteScalar<long>(GetStartingSyncAnchorCommand());

                        // Store starting anchor for this table for later
                        startingAnchors.Add(syncTable, startingAnchor);

                        tableData.InsertVersion = connection.GetInsertAnchorValue(syncTable.TableName);
                        tableData.UpdateVersion = connection.GetUpdateAnchorValue(syncTable.TableName);
                        tableData.DeleteVersion = connection.GetDeleteAnchorValue(syncTable.TableName);

                        // resetAnchor is true only when all three stored anchors are zero;
                        // UpdateLocalSchema then writes zero anchors again after its schema work.
                        UpdateLocalSchema(table: syncTable, force: false,
                            resetAnchor: tableData.DeleteVersion == 0 &&
                                         tableData.UpdateVersion == 0 &&
                                         tableData.InsertVersion == 0);

                        // V1 flags the table's change records as started once, before reading them
                        // all; V2 does this per chunk.
                        connection.Execute(GetSetSyncStartedFlagCommandV1(syncTable.TableName));

                        logger.Debug("Executing PreSync command");

                        try
                        {
                            // Pre-sync SQL errors are logged and do not stop the table's sync.
                            var preSyncSql = GetPreSyncSql(syncTable, syncTable.TableName);
                            if (!string.IsNullOrWhiteSpace(preSyncSql))
                            {
                                connection.Execute(new DBCommand(preSyncSql));
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, $"Error executing pre sync for table {syncTable.TableName}");
                        }

                        logger.Debug("Anchor for table {0} is I{1} U{2} D{3}.", syncTable.TableName, tableData.InsertVersion, tableData.UpdateVersion, tableData.DeleteVersion);

                        tableIndex++;

                        // In read-only mode nothing is uploaded and no cleanup runs, but the table
                        // still goes through the download phase.
                        if (!ReadOnly)
                        {
                            var changes = GetLocalDataChangesCount(connection, syncTable.TableName);
                            if (changes > 0)
                            {
                                logger.Debug("Found {0} changes for table {1}", changes, syncTable.TableName);

                                // Create buffers for sending changes to service
                                if (syncTable.SyncDirection != SyncDirection.DownloadOnly)
                                {
                                    batches = GetDataToTransmitV1(syncResult, syncTable);
                                }
                                else
                                {
                                    logger.Debug("No data to send as this is a Download only table.");
                                }
                            }

                            logger.Debug("Received {0} batches to send.", batches.Count());

                            // Send changes and post processing
                            if (syncTable.SyncDirection != SyncDirection.DownloadOnly)
                            {
                                // Called even with no batches for tables that are not
                                // download-only, so the cleanup commands in SendChangesV1 still
                                // run.
                                await SendChangesV1(tableIndex, tableProgress, info, batches, syncTable);
                            }
                        }
                        else
                        {
                            logger.Debug("No data to send as this engine instance is ReadOnly.");
                        }

                        // Only tables that reach this point take part in the server state check
                        // and PrepareSync. A table that threw during upload in an internal sync is
                        // left out.
                        dataTablesToSync.Add(dataToSync);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Error syncing table {0}", syncTable.TableName);

                    if (!isInternalSync)
                    {
                        using (var connection = databaseFactory.GetConnection())
                        {
                            SetTableState(connection, syncTable.TableName, SyncState.Critical);
                        }
                        throw;
                    }
                }
            }

            // These are used by components that need to know individual table state of the server.
            // We have to additionally check here whether any sync packets were actually to be
            // transmitted from the server.

            OnProgress("Get table state from server");

            var tableStates = await communicator.GetTableState(dataTablesToSync.ToArray());
            // Drops tables for which the server reports nothing newer than the local anchors;
            // tables the server did not report stay in the list. For example, local I120 U80 D40
            // against server I120 U95 D40 stays, because 95 > 80.
            dataTablesToSync.RemoveAll(localTable =>
            {
                var serverTableState = tableStates.SingleOrDefault(t => t.TableName == localTable.Table.TableName);
                if (serverTableState == null)
                {
                    return false;
                }

                return serverTableState.Inserted <= localTable.Table.InsertVersion &&
                       serverTableState.Deleted <= localTable.Table.DeleteVersion &&
                       serverTableState.Updated <= localTable.Table.UpdateVersion;
            });

            SyncResponse[] batchResponses = Array.Empty<SyncResponse>();
            if (dataTablesToSync.Any())
            {
                OnProgress("Server preparing data for download");

                // One PrepareSync call covers all remaining tables, and the responses are matched
                // back by table name.
                batchResponses = await communicator.PrepareSync(dataTablesToSync.ToArray());
            }

            // When PrepareSync returns null, the download loop is skipped. Otherwise every
            // requested table is visited, including those dropped above; they get no batches but
            // still run post-sync work and are marked Healthy.
            if (batchResponses != null)
            {
                foreach (var syncTable in tables)
                {
                    try
                    {
                        logger.Debug("Starting to receive changes for table " + syncTable.TableName);

                        // The starting anchor recorded before upload lets UpdateLocalData skip
                        // server updates for rows that changed locally since then.
                        var startingAnchor = startingAnchors[syncTable];
                        var batchResponse = batchResponses.SingleOrDefault(r => r.Table == syncTable.TableName);
                        if (batchResponse != null)
                        {
                            await GetChanges(startingAnchor, batchResponse, tableIndex, syncTable, tableProgress, syncResult, Decimal.Zero);
                        }

                        using (var connection = databaseFactory.GetConnection())
                        {
                            logger.Debug("Executing PostSync SQL commands");

                            try
                            {
                                var postSyncCommand = GetPostSyncCommand(syncTable, info.DeviceType);
                                if (postSyncCommand != null)
                                {
                                    var result = connection.ExecuteEntities(postSyncCommand);
                                    if (result != null && result.Count > 0)
                                    {
                                        // The first result row's TablesToSync column lists
                                        // comma-separated tables. For example, "Orders,
                                        // OrderLines" yields Orders and OrderLines, and only those
                                        // with pending local changes are queued.
                                        var triggerTables = result.First()["TablesToSync"];
                                        if (triggerTables != null && !string.IsNullOrWhiteSpace(triggerTables.ToString()))
                                        {
                                            var tablesToResyncName = triggerTables.ToString().Split(',').Select(v => v.Trim()).ToList();
                                            BeginSynchronize(tablesToResyncName.Where(table => GetLocalDataChangesCount(connection, table) > 0).ToArray());
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.Error(ex, $"Error executing post sync SQL for table {syncTable.TableName}");
                            }
                        }

                        ExecuteTableSyncExtensions(syncTable);

                        tableIndex++;

                        OnProgress("Finished " + syncTable.FriendlyTableName, 15 + Convert.ToInt32(tableProgress * tableIndex));

                        tableIndex++;

                        using (var connection = databaseFactory.GetConnection())
                        {
                            // Success sets Healthy and clears the first-sync mark, so
                            // HasTableChanges stops reporting the table.
                            SetTableState(connection, syncTable.TableName, SyncState.Healthy, false);
                            connection.SetEndSyncValue(syncTable.TableName);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Error syncing table {0}", syncTable.TableName);
                        using (var connection = databaseFactory.GetConnection())
                        {
                            SetTableState(connection, syncTable.TableName, SyncState.Critical);
                        }
                        // Download failures always abort, internal sync or not, after the table is
                        // marked Critical.
                        throw;
                    }
                }
            }

            await communicator.FinishSync(info);

            return syncResult;
        }

        /// <summary>
        /// Runs every table extension whose TableName equals this table's name, in list order. V2
        /// calls this before upload and again after download; V1 calls it only after download.
        /// </summary>
        private void ExecuteTableSyncExtensions(SyncSchemaTable syncTable)
        {
            if (tableSyncExtensions != null && tableSyncExtensions.Count > 0)
            {
                logger.Debug("Executing PostTableSync commands");
                foreach (var tableSyncExtension in tableSyncExtensions)
                {
                    if (tableSyncExtension.TableName == syncTable.TableName)
                    {
                        tableSyncExtension.TableSync(this);
                    }
                }
            }
        }

        /// <summary>
        /// Chunked protocol with the same two phases as V1. Uploads go through
        /// GetDataAndTransmitV2, and downloads repeat PrepareSyncV2 for each table until the server
        /// has no more batches. Stop is checked before each table, between download rounds and
        /// after each table's download, and FinishSync is still sent after a stop. Tables that hit
        /// the upload ceiling are queued again after FinishSync.
        /// </summary>
        private async Task<SyncChangesResult> ProcessDataV2(SyncSchema schema, SyncInfo info, List<SyncSchemaTable> tables, bool isInternalSync)
        {
            await communicator.StartSync(info);

            int tableIndex = 0;
            decimal tableProgress = 80 / (decimal)(3 * tables.Count());
            EnsureTableStateTable(schema);
            var syncResult = new SyncChangesResult();
            syncResult.IsAuthorized = true;
            var dataTablesToSync = new List<SyncData>();
            var startingAnchors = new Dictionary<SyncSchemaTable, long>();
            var tablesToResync = new List<string>();

            foreach (var syncTable in tables)
            {
                try
                {
                    // Checked per table, so after a stop the remaining tables get no begin time
                    // and no Syncing state.
                    if (stop)
                    {
                        break;
                    }

                    using (var connection = databaseFactory.GetConnection())
                    {
                        connection.SetBeginSyncValue(syncTable.TableName);

                        // Set details table details (anchors, columns) into a SyncSchemaTable object.
                        SetTableState(connection, syncTable.TableName, SyncState.Syncing);
                        var dataToSync = new SyncData { Info = info };

                        var tableData = new SyncTableData();
                        tableData.TableName = syncTable.TableName;
                        tableData.InsertVersion = 0;
                        tableData.UpdateVersion = 0;
                        tableData.DeleteVersion = 0;

                        dataToSync.Table = tableData;

                        // Starting Anchor

                        // Get current change tracking server timestamp
                        var startingAnchor = connection.ExecuteScalar<long>(GetStartingSyncAnchorCommand());

                        // Store starting anchor for this table for later
                        startingAnchors.Add(syncTable, startingAnchor);

                        tableData.InsertVersion = connection.GetInsertAnchorValue(syncTable.TableName);
                        tableData.UpdateVersion = connection.GetUpdateAnchorValue(syncTable.TableName);
                        tableData.DeleteVersion = connection.GetDeleteAnchorValue(syncTable.TableName);

                        UpdateLocalSchema(table: syncTable, force: false,
                            resetAnchor: tableData.DeleteVersion == 0 &&
                                         tableData.UpdateVersion == 0 &&
                                         tableData.InsertVersion == 0);

                        logger.Debug("Executing PreSync SQL command");
                        try
                        {
                            var preSyncSql = GetPreSyncSql(syncTable, syncTable.TableName);
                            if (!string.IsNullOrWhiteSpace(preSyncSql))
                            {
                                connection.Execute(new DBCommand(preSyncSql));
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, $"Error executing pre sync for table {syncTable.TableName}");
                        }

                        // Execute table extensions before any data is transferred.
                        ExecuteTableSyncExtensions(syncTable);

                        // Table extensions have already run at this point, before any data is
                        // sent.
                        logger.Debug("Anchor for table {0} is I{1} U{2} D{3}.", syncTable.TableName, tableData.InsertVersion, tableData.UpdateVersion, tableData.DeleteVersion);

                        tableIndex++;

                        if (!ReadOnly)
                        {
                            // Count local changes.
                            var changes = GetLocalDataChangesCount(connection, syncTable.TableName);
                            if (changes > 0)
                            {
                                logger.Debug("Found {0} changes for table {1}", changes, syncTable.TableName);

                                // Create buffers for sending changes to service
                                // Download only tables should ignore anything to be pushed here.
                                if (syncTable.SyncDirection != SyncDirection.DownloadOnly)
                                {
                                    // The pending count is also the consumption limit, so the loop
                                    // stops once it has consumed that many records.
                                    var result = await GetDataAndTransmitV2(tableIndex, tableProgress, info, syncResult, syncTable, changes);
                                    if (result.FurtherSyncRequired)
                                    {
                                        tablesToResync.Add(syncTable.TableName);

                                        logger.Warn("Table {0} added to re-sync queue. {1} out of {2} CT records consumed, {3} data records transmitted.", syncTable.TableName, result.ChangeTrackingRecordsConsumed, changes, result.DataRecordsTransmitted);
                                    }
                                }
                                else
                                {
                                    logger.Debug("No data to send as this is a Download only table.");
                                }
                            }
                        }
                        else
                        {
                            logger.Debug("No data to send as this engine instance is ReadOnly.");
                        }

                        dataTablesToSync.Add(dataToSync);
                    }
                }
                catch (Exception ex)
                {
                    // As in V1, an internal sync logs the table failure and moves on; a top-level
                    // sync marks the table Critical and aborts.
                    logger.Error(ex, "Error syncing table {0}", syncTable.TableName);

                    if (!isInternalSync)
                    {
                        using (var connection = databaseFactory.GetConnection())
                        {
                            SetTableState(connection, syncTable.TableName, SyncState.Critical);
                        }
                        throw;
                    }
                }
            }

            OnProgress("Get table state from server");

            var tableStates = await communicator.GetTableState(dataTablesToSync.ToArray());
            dataTablesToSync.RemoveAll(localTable =>
            {
                var serverTableState = tableStates.SingleOrDefault(t => t.TableName == localTable.Table.TableName);
                if (serverTableState == null)
                {
                    return false;
                }

                return serverTableState.Inserted <= localTable.Table.InsertVersion &&
                       serverTableState.Deleted <= localTable.Table.DeleteVersion &&
                       serverTableState.Updated <= localTable.Table.UpdateVersion;
            });

            // Unlike V1, tables dropped above skip the whole download step, including post-sync
            // work, extensions and the Healthy mark.
            if (dataTablesToSync.Any())
            {
                foreach (var syncTable in tables)
                {
                    if (stop)
                    {
                        break;
                    }

                    if (!dataTablesToSync.Any(s => s.Table.TableName == syncTable.TableName))
                    {
                        continue;
                    }

                    var tableToSync = dataTablesToSync.First(s => s.Table.TableName == syncTable.TableName);
                    var tableState = tableStates.FirstOrDefault(t => t.TableName == tableToSync.Table.TableName);
                    // A zero local delete version is seeded from the server's reported delete
                    // version before the first request.
                    if (tableState != null && tableToSync.Table.DeleteVersion == 0)
                    {
                        tableToSync.Table.DeleteVersion = tableState.Deleted;
                    }

                    OnProgress("Server preparing data for download");

                    // Each call sends the table data with its current versions, which the loop
                    // raises after every round, so the next call carries the updated values.
                    var batchResponse = await communicator.PrepareSyncV2(tableToSync);

                    var totalDownloaded = Decimal.Zero;

                    logger.Debug($"PrepareSyncV2[{syncTable.TableName}]:{batchResponse?.TotalBatches.ToString() ?? "null"}");

                    // Each round downloads one prepared set of batches. The loop ends when the
                    // server returns null or a response with no batches, or when stop is set.
                    while (batchResponse != null && !stop)
                    {
                        try
                        {
                            logger.Debug("Starting to receive changes for table " + syncTable.TableName);

                            var startingAnchor = startingAnchors[syncTable];
                            if (batchResponse.TotalBatches <= 0)
                            {
                                break;
                            }

                            logger.Debug($"getting changes for {syncTable.TableName}");

                            // Keep the highest versions known locally and on the server, and pass them on to the next request.
                            tableToSync.Table.DeleteVersion = batchResponse.DeleteVersion > tableToSync.Table.DeleteVersion ? batchResponse.DeleteVersion : tableToSync.Table.DeleteVersion;
                            tableToSync.Table.InsertVersion = batchResponse.InsertVersion > tableToSync.Table.InsertVersion ? batchResponse.InsertVersion : tableToSync.Table.InsertVersion;
                            tableToSync.Table.UpdateVersion = batchResponse.UpdateVersion > tableToSync.Table.UpdateVersion ? batchResponse.UpdateVersion : tableToSync.Table.UpdateVersion;
                            // Writing the merged versions into the response makes GetChanges store
                            // them as the table's anchors.
                            batchResponse.DeleteVersion = tableToSync.Table.DeleteVersion;
                            batchResponse.InsertVersion = tableToSync.Table.InsertVersion;
                            batchResponse.UpdateVersion = tableToSync.Table.UpdateVersion;

                            // The byte total carries across rounds, so the progress text shows the
                            // table's whole download size so far.
                            totalDownloaded = await GetChanges(startingAnchor, batchResponse, tableIndex, syncTable, tableProgress, syncResult, totalDownloaded);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Error syncing table {0}", syncTable.TableName);
                            using (var connection = databaseFactory.GetConnection())
                            {
                                SetTableState(connection, syncTable.TableName, SyncState.Critical);
                            }
                            throw;
                        }

                        batchResponse = await communicator.PrepareSyncV2(tableToSync);
                    }

                    // A stop during download leaves the table without post-sync work, extensions
                    // or the Healthy mark.
                    if (stop)
                    {
                        break;
                    }

                    using (var connection = databaseFactory.GetConnection())
                    {
                        logger.Debug($"Executing PostSync SQL commands for {syncTable.TableName}");

                        try
                        {
                            var postSyncCommand = GetPostSyncCommand(syncTable, info.DeviceType);
                            if (postSyncCommand != null)
                            {
                                var result = connection.ExecuteEntities(postSyncCommand);
                                if (result != null && result.Count > 0)
                                {
                                    var triggerTables = result.First()["TablesToSync"];
                                    if (triggerTables != null && !string.IsNullOrWhiteSpace(triggerTables.ToString()))
                                    {
                                        var tablesToResyncName = triggerTables.ToString().Split(',').Select(v => v.Trim()).ToList();
                                        BeginSynchronize(tablesToResyncName.Where(table => GetLocalDataChangesCount(connection, table) > 0).ToArray());
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, $"Error executing post sync SQL for table {syncTable.TableName}");
                        }
                    }

                    ExecuteTableSyncExtensions(syncTable);

                    tableIndex++;

                    OnProgress($"Finished {syncTable.FriendlyTableName}", 15 + Convert.ToInt32(tableProgress * tableIndex));

                    tableIndex++;

                    using (var connection = databaseFactory.GetConnection())
                    {
                        SetTableState(connection, syncTable.TableName, SyncState.Healthy, false);
                        connection.SetEndSyncValue(syncTable.TableName);
                    }
                }
            }

            await communicator.FinishSync(info);

            // Tables stopped by the upload ceiling are queued on the worker stack, so they run
            // only while the worker is started.
            if (tablesToResync.Count > 0)
            {
                BeginSynchronize(tablesToResync.ToArray());
            }

            return syncResult;
        }

        /// <summary>
        /// Fetches and writes each batch in order and returns the running byte total with this
        /// response's bytes added. It then stores the response's three anchors in one transaction,
        /// also when the response has no batches. A failure is logged and rethrown, and batches
        /// written earlier stay committed.
        /// </summary>
        private async Task<decimal> GetChanges(long startingAnchor, SyncResponse batchResponse, int tableIndex, SyncSchemaTable syncTable, decimal tableProgress, SyncChangesResult syncResult, decimal bytesDownloaded)
        {
            try
            {
                if (batchResponse.TotalBatches > 0)
                {
                    for (var batch = 0; batch < batchResponse.TotalBatches; batch++)
                    {
                        // The progress text is refreshed before each batch fetch, showing the size
                        // downloaded so far.
                        OnProgress($"Receiving {syncTable.FriendlyTableName}{GetSize(bytesDownloaded)}", 15 + Convert.ToInt32(tableProgress * tableIndex));

                        var batchData = await communicator.GetSyncBatch(syncTable, batchResponse, batch);

                        logger.Debug("Starting to write " + (batch + 1) + " of " + batchResponse.TotalBatches + " to local database.");

                        bytesDownloaded += UpdateLocalData(syncTable, startingAnchor, syncResult, batchData);
                    }

                    // Sub-progress 100 marks all of this response's batches as written.
                    OnProgress($"Receiving {syncTable.FriendlyTableName}{GetSize(bytesDownloaded)}", 15 + Convert.ToInt32(tableProgress * tableIndex), 100);
                }

                OnProgress($"Requesting {syncTable.FriendlyTableName}{GetSize(bytesDownloaded)}", 15 + Convert.ToInt32(tableProgress * tableIndex));

                logger.Debug("Setting anchor value from server for table {0} to I{1} U{2} D{3}", syncTable.TableName, batchResponse.InsertVersion, batchResponse.UpdateVersion, batchResponse.DeleteVersion);

                using (var connection = databaseFactory.GetConnection())
                {
                    // The anchors are written only after every batch has been applied, so a
                    // failure in any batch leaves the old anchors in place.
                    connection.ExecuteInTransaction(c =>
                    {
                        c.SetInsertAnchorValue(syncTable.TableName, batchResponse.InsertVersion);
                        c.SetUpdateAnchorValue(syncTable.TableName, batchResponse.UpdateVersion);
                        c.SetDeleteAnchorValue(syncTable.TableName, batchResponse.DeleteVersion);
                    });
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error GetChanges");
                throw;
            }

            return bytesDownloaded;
        }

        /// <summary>
        /// Builds the size suffix for progress text. Below 100000 bytes it returns null, which adds
        /// nothing to the text; otherwise it gives megabytes of 1000000 bytes with one decimal. For
        /// example, 2430000 gives " (2.4MB)".
        /// </summary>
        private static string GetSize(decimal bytes)
        {
            if (bytes < 100000)
            {
                return null;
            }

            return " (" + (bytes / (decimal)1000000).ToString("0.0") + "MB)";
        }

        /// <summary>
        /// Sends each batch tagged with the sync's BatchId and the table name and reports
        /// sub-progress per batch. When at least one batch was sent, it then tells the server how
        /// many to expect. Cleanup always follows: upload-only cleanup when the Raw table exists,
        /// local change cleanup in every case, and retention cleanup for bidirectional tables.
        /// </summary>
        private async Task SendChangesV1(int tableIndex, decimal tableProgress, SyncInfo info, SyncBatch[] batches, SyncSchemaTable table)
        {
            using (var connection = databaseFactory.GetConnection())
            {
                try
                {
                    OnProgress($"Starting {table.FriendlyTableName}", 15 + Convert.ToInt32(tableProgress * tableIndex));

                    if (batches.Any())
                    {
                        // For example, 3 batches give 33.33% each, reported as 33, 67 and 100.
                        var batchPercentage = 100.0M / batches.Length;
                        var batchNumber = 0;

                        foreach (var batch in batches)
                        {
                            batch.Identifier = info.BatchId;
                            batch.TableName = table.TableName;

                            logger.Debug($"Sending batch {batchNumber} for {table.TableName}");

                            OnProgress($"Sending {table.FriendlyTableName}", 15 + Convert.ToInt32(tableProgress * tableIndex), Convert.ToInt32(batchPercentage * (batchNumber + 1)));

                            await communicator.SendChanges(batch);
                            ++batchNumber;

                            if (batchNumber % 5 == 0)
                            {
                                // 5 batches is approximately 2-3 MB of data, so we will attempt
                                // to free that up by calling GC.
                                GC.Collect();
                            }
                        }

                        // The control message repeats the device and user fields and adds the
                        // batch count and table name.
                        var controlInfo = new SyncInfo();
                        controlInfo.NumberOfBatches = batches.Length;
                        controlInfo.BatchId = info.BatchId;
                        controlInfo.TableName = table.TableName;
                        controlInfo.DeviceIdentifier = info.DeviceIdentifier;
                        controlInfo.UserId = info.UserId;
                        controlInfo.DeviceType = info.DeviceType;
                        controlInfo.DeviceName = info.DeviceName;

                        await communicator.SendChangesFinished(controlInfo);

                        logger.Debug($"Cleaning up change tracking tables for {table.TableName}");

                        OnProgress($"Sending {table.FriendlyTableName}", 15 + Convert.ToInt32(tableProgress * tableIndex), 100);
                    }

                    // The Raw table's existence is checked once and gates both the upload-only and
                    // the retention cleanup.
                    var tableExists = connection.TableExists(table.TableName + TableSuffix);
                    if (tableExists && table.SyncDirection == SyncDirection.UploadOnly)
                    {
                        connection.Execute(GetUploadOnlyCleanupCommandV1(table));
                    }

                    connection.Execute(GetLocalChangesCleanupCommandV1(table));

                    if (tableExists && table.SyncDirection == SyncDirection.Bidirectional)
                    {
                        var dbCommand = GetProcessedRecordsCleanupCommand(table, ProcessedRetentionTimeSpan);
                        if (dbCommand != null)
                        {
                            connection.Execute(dbCommand);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "SendChanges");
                    throw;
                }
            }
        }

        /// <summary>
        /// Follows the same sending steps as SendChangesV1, except that SendChangesFinished is
        /// always sent, with a count of zero for an empty chunk. The cleanup commands receive
        /// maxTimestamp, the counter this chunk was read with.
        /// </summary>
        private async Task SendChangesV2(int tableIndex, decimal tableProgress, SyncInfo info, SyncBatch[] batches, SyncSchemaTable table, long maxTimestamp)
        {
            using (var connection = databaseFactory.GetConnection())
            {
                try
                {
                    OnProgress($"Starting {table.FriendlyTableName}", 15 + Convert.ToInt32(tableProgress * tableIndex));

                    if (batches.Any())
                    {
                        var batchPercentage = 100.0M / batches.Length;
                        var batchNumber = 0;

                        foreach (var batch in batches)
                        {
                            batch.Identifier = info.BatchId;
                            batch.TableName = table.TableName;

                            logger.Debug("Sending batch {0} for {1}", batchNumber, table.TableName);

                            OnProgress($"Sending {table.FriendlyTableName}", 15 + Convert.ToInt32(tableProgress * tableIndex), Convert.ToInt32(batchPercentage * (batchNumber + 1)));

                            await communicator.SendChanges(batch);
                            ++batchNumber;

                            if (batchNumber % 5 == 0)
                            {
                                // 5 batches is approximately 2-3 MB of data, so we will attempt
                                // to free that up by calling GC.
                                GC.Collect();
                            }
                        }

                        logger.Debug($"Cleaning up change tracking tables for {table.TableName}");

                        OnProgress($"Sending {table.FriendlyTableName}", 15 + Convert.ToInt32(tableProgress * tableIndex), 100);
                    }

                    var controlInfo = new SyncInfo();
                    controlInfo.NumberOfBatches = batches.Length;
                    controlInfo.BatchId = info.BatchId;
                    controlInfo.TableName = table.TableName;
                    controlInfo.DeviceIdentifier = info.DeviceIdentifier;
                    controlInfo.UserId = info.UserId;
                    controlInfo.DeviceType = info.DeviceType;
                    controlInfo.DeviceName = info.DeviceName;

                    await communicator.SendChangesFinished(controlInfo);


                    var tableExists = connection.TableExists(table.TableName + TableSuffix);
                    if (tableExists && table.SyncDirection == SyncDirection.UploadOnly)
                    {
                        connection.Execute(GetUploadOnlyCleanupCommandV2(table, maxTimestamp));
                    }

                    connection.Execute(GetLocalChangesCleanupCommandV2(table, maxTimestamp));

                    if (tableExists && table.SyncDirection == SyncDirection.Bidirectional)
                    {
                        var dbCommand = GetProcessedRecordsCleanupCommand(table, ProcessedRetentionTimeSpan);
                        if (dbCommand != null)
                        {
                            connection.Execute(dbCommand);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "SendChanges");
                    throw;
                }
            }
        }

        /// <summary>
        /// Applies downloaded rows in two passes. The first pass writes inserts, updates and
        /// deletes in transactions of 50 rows; on any error it rolls back the open transaction and
        /// rethrows, and earlier commits stay. The second pass, on a new connection, runs the
        /// post-insert, post-update and post-delete hooks for each row, logging failures and
        /// continuing. Both passes enumerate entities, so the sequence must yield the same objects
        /// twice.
        /// </summary>
        private decimal UpdateLocalData(SyncSchemaTable tableSchema, long startingAnchor, SyncChangesResult result, IEnumerable<EntityStub> entities, string tempKey = null)
        {
            int counter = 0;
            decimal bytesDownloaded = 0;
            using (var connection = databaseFactory.GetConnection())
            {
                try
                {
                    // Client processors for the table are looked up once per call and run on every
                    // row before it is written.
                    var changeProcessors = SyncProcessorHelper.GetClientColumnProcessorsForTable(lifetimeScope, tableSchema);
                    // Inserts, updates and deletes to "parent" table
                    connection.BeginTransaction();
                    // The SQL text is built once per call and reused for every row.
                    var insertSql = GetInsertSql(tableSchema, tableSchema.TableName, false);
                    var deleteSql = GetDeleteSql(tableSchema, tableSchema.TableName, false);
                    var updateSql = GetUpdateSql(tableSchema, tableSchema.TableName, false);
                    foreach (var entity in entities)
                    {
                        // With a temp key, every row is stamped in its __TempKey column before
                        // writing.
                        if (!string.IsNullOrWhiteSpace(tempKey))
                        {
                            entity["__TempKey"] = tempKey;
                        }

                        // Commits after every 50 applied rows, at counters 50, 100 and so on.
                        // Skipped rows do not advance the counter.
                        if (counter % 50 == 0 && counter != 0)
                        {
                            connection.Commit();
                            connection.BeginTransaction();
                        }

                        var operation = entity["SYS_CHANGE_OPERATION"].ToString();

                        // An insert for a key that already exists becomes an update. The entity's
                        // operation is rewritten too, so the second pass treats the row as an
                        // update. A table that has only key columns has nothing to update, and the
                        // row is skipped.
                        if (operation == "I" && EntityExists(connection, tableSchema, entity))
                        {
                            // An existing row is only skipped when there are no non primary key columns - i.e. the row cannot actually change.
                            // Otherwise the insert is applied as an update.
                            if (tableSchema.NonPrimaryKeyColumns.Count == 0)
                            {
                                continue;
                            }

                            operation = "U";
                            entity["SYS_CHANGE_OPERATION"] = "U";
                        }

                        // Extensions see the final operation before client processors adjust the
                        // entity.
                        if (entitySyncExtensions?.Count > 0)
                        {
                            try
                            {
                                foreach (var entitySyncExtension in entitySyncExtensions)
                                {
                                    entitySyncExtension.BeforeEntitySync(this, connection, operation, tableSchema, entity);
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.Error(ex, "Failed to execute before entity extensions.");
                            }
                        }

                        if (changeProcessors.Any())
                        {
                            foreach (var changeProcessor in changeProcessors)
                            {
                                changeProcessor.ProcessEntityFromSource(connection, entity, null, Guid.Empty);
                            }
                        }

                        if (operation == "U")
                        {
                            var changeTrackingAnchor = GetChangeTrackingAnchorForEntity(connection, tableSchema, entity);
                            // Updates are applied only when the local row's change counter is
                            // below the starting anchor, so a row edited locally after the sync
                            // began keeps the local edit. A skipped update still counts toward the
                            // 50-row commit group and the byte total.
                            if (changeTrackingAnchor < startingAnchor)
                            {
                                UpdateEntity(connection, updateSql, tableSchema, entity);
                                result.IncrementUpdated(tableSchema);
                            }
                        }
                        else if (operation == "I")
                        {
                            InsertEntity(connection, insertSql, tableSchema, entity);
                            result.IncrementInserted(tableSchema);
                        }
                        else
                        {
                            DeleteEntity(connection, deleteSql, tableSchema, entity);
                            result.IncrementDeleted(tableSchema);
                        }

                        counter++;
                        bytesDownloaded += entity.GetEstimatedSize();
                    }
                }
                catch
                {
                    connection.Rollback();
                    throw;
                }

                connection.Commit();
            }

            using (var connection = databaseFactory.GetConnection())
            {
                foreach (var entity in entities)
                {
                    var operation = entity["SYS_CHANGE_OPERATION"].ToString();
                    try
                    {
                        if (operation == "U")
                        {
                            var changeTrackingAnchor = GetChangeTrackingAnchorForEntity(connection, tableSchema, entity);
                            // Only post process rows that have not been changed locally since the sync started.
                            if (changeTrackingAnchor <= startingAnchor)
                            {
                                UpdatePostEntity(connection, tableSchema, entity);
                            }
                        }
                        else if (operation == "I")
                        {
                            InsertPostEntity(connection, tableSchema, entity);
                        }
                        else
                        {
                            DeletePostEntity(connection, tableSchema, entity);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure log lists the row's primary-key values, with null written as
                        // "null".
                        var values = string.Join(", ", GetValuesForColumns(entity, tableSchema.PrimaryKeyColumns).Select(d => d.Value == null ? "null" : d.Value.ToString()));
                        logger.Error(ex, "Failed to process {0} on {1} with values {2}", operation, tableSchema.TableName, values);
                    }
                }
            }

            return bytesDownloaded;
        }

        #region Database state

        /// <summary>
        /// Runs in one transaction. It creates the state table, and the audit table when auditing
        /// is supported, and upgrades a two-column state table. It then inserts a Critical,
        /// first-sync row for every schema table that has none. Failures are logged and rethrown.
        /// </summary>
        private void EnsureTableStateTable(SyncSchema schema)
        {
            try
            {
                using (var connection = databaseFactory.GetConnection())
                {
                    connection.ExecuteInTransaction(c =>
                    {
                        // The create command runs on every check, so it must leave an existing
                        // table in place.
                        c.Execute(GetCreateTableStateTableCommand());
                        if (SupportAuditing)
                        {
                            c.Execute(GetCreateAuditTableCommand());
                        }

                        var columns = c.GetColumnsForTable("velvobex_TableState");
                        if (columns.Length == 2)
                        {
                            // Fields were added between versions, adding them to this table.
                            foreach (var command in GetUpdateTableStateTableCommand())
                            {
                                c.Execute(command);
                            }
                            // The column cache is reset so later lookups see the added columns.
                            c.ResetColumnCache();
                        }

                        var tableStates = GetTableStates(c);
                        foreach (var table in schema.GetAllTables())
                        {
                            if (tableStates.Any(s => s.TableName == table.TableName))
                            {
                                continue;
                            }

                            logger.Debug("State for table {0} does not exist, setting it to critical.", table.TableName);

                            c.Execute(DBQuery.InsertInto("velvobex_TableState")
                                             .Fields("TableName", "State", "IsFirstSync")
                                             .Values(DBParam.ParamWithValue(table.TableName), DBParam.ParamWithValue(SyncState.Critical), DBParam.ParamWithValue(true)));
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error ensuring table state table exists.");
                throw;
            }
        }
        #endregion

        #region Table Maintenance

        /// <summary>
        /// Runs the performance index commands once per database. It does so only when both survey
        /// Raw tables exist and the "Survey Indices Created" setting is not "True". The setting is
        /// written through the same connection afterwards, so later Starts skip the commands. A
        /// failing command throws before the setting is written, so the next Start tries again.
        /// </summary>
        private void CheckPerformanceIndices()
        {
            logger.Debug("Running survey performance index commands");
            using (var connection = databaseFactory.GetConnection())
            {
                if (connection.TableExists("SurveyAnswerRaw") && connection.TableExists("SurveyQuestionRaw"))
                {
                    var created = _settingRepository.GetSetting("Survey Indices Created");
                    // Compared with bool.ToString, so only the exact text "True" counts as done.
                    if (created != true.ToString())
                    {
                        var commands = GetCreatePerformanceIndexCommands();
                        if (commands != null)
                        {
                            foreach (var command in commands)
                            {
                                connection.Execute(command);
                            }
                        }

                        _settingRepository.SetSetting(connection, "Survey Indices Created", true.ToString());
                        logger.Info("Executed survey performance index commands");

                        return;
                    }
                }
            }

            logger.Debug("Skipped survey performance index commands");
        }

        /// <summary>
        /// Adds the SyncStarted and SyncCounter fields to every change-tracking table that the
        /// check commands report as lacking them. If any field was added, UpdateDatabaseSchema
        /// rebuilds views and triggers for every table. Errors are logged and rethrown to Start.
        /// </summary>
        private void UpdateChangeTrackingTables()
        {
            try
            {
                using (var connection = databaseFactory.GetConnection())
                {
                    bool schemaUpdated = false;
                    logger.Debug("Checking for change tracking tables without SyncStarted field");

                    var results = connection.ExecuteEntities<EntityStub>(GetSyncStartedFieldCheckCommand());
                    logger.Info("Found {0} change tracking tables without SyncStarted field", results.Count);

                    foreach (var item in results)
                    {
                        logger.Info("Adding SyncStarted field to table {0}", item["name"].ToString());
                        connection.Execute(GetCreateSyncStartedFieldCommand(item["name"].ToString()));

                        schemaUpdated = true;
                    }

                    logger.Debug("Checking for change tracking tables without SyncStarted field complete");

                    logger.Debug("Checking for change tracking tables without SyncCounter field");

                    results = connection.ExecuteEntities<EntityStub>(GetSyncCounterFieldCheckCommand());
                    logger.Info("Found {0} change tracking tables without SyncIncrement field", results.Count);

                    foreach (var item in results)
                    {
                        logger.Info("Adding SyncCounter field to table {0}", item["name"].ToString());
                        connection.Execute(GetCreateSyncCounterFieldCommand(item["name"].ToString()));

                        schemaUpdated = true;
                    }

                    logger.Debug("Checking for change tracking tables without SyncIncrement field complete");

                    if (schemaUpdated)
                    {
                        UpdateDatabaseSchema();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error updating change tracking tables.");
                throw;
            }
        }

        /// <summary>
        /// Runs in a single transaction. It creates the change-tracking table, its key index, the
        /// data table and, for audited customer tables, the audit data, then adds missing columns
        /// and column indexes. Views and triggers are dropped and rebuilt only when the Raw table
        /// was missing, a column was added, or force is set. A requested anchor reset runs in a
        /// second transaction after the schema work has committed.
        /// </summary>
        private void UpdateLocalSchema(SyncSchemaTable table, bool resetAnchor, bool force)
        {
            try
            {
                using (var connection = databaseFactory.GetConnection())
                {
                    var dataTable = table.TableName + TableSuffix;
                    // Existence is read before the create commands run, so a Raw table that was
                    // missing beforehand counts as changed.
                    var tableExists = connection.TableExists(dataTable);

                    connection.ExecuteInTransaction(c =>
                    {
                        logger.Debug("Checking local schema for table {0}", table.TableName);

                        // Create change tracking table
                        if (c.ExecuteScalarInt(GetCreateChangeTrackingTableCommand(table)) > 0)
                        {
                            logger.Info("Created change tracking table.");
                        }

                        // Create index on primary key columns for performance
                        if (c.ExecuteScalarInt(GetCreateChangeTrackingTableIndexCommand(table)) > 0)
                        {
                            logger.Info("Created change tracking table index.");
                        }

                        // Create change tracking data table
                        if (c.ExecuteScalarInt(GetCreateChangeTrackingDataTableCommand(table)) > 0)
                        {
                            logger.Info("Created change tracking data table.");
                        }

                        // Create audit data tables
                        if (SupportAuditing && table.IsCustomerTable && c.ExecuteScalarInt(GetCreateAuditTriggerDataTableCommand(table)) > 0)
                        {
                            logger.Info("Created change tracking data table.");
                        }

                        // Must reset this cache else new table is not picked up for index creation.
                        c.ResetColumnCache();

                        var tableHasChanged = !tableExists;

                        var columns = c.GetColumnsForTable(dataTable);
                        foreach (var column in table.Columns)
                        {
                            // Client state columns for change tracking are ignored.
                            if (!columns.Contains(column.ColumnName) && !column.ColumnName.StartsWith("SYS_"))
                            {
                                c.ResetColumnCache();

                                logger.Info("Adding column {0} to table {1} as it does not exist.", column.ColumnName, table.TableName);

                                tableHasChanged = true;

                                // The ALTER runs only on a Raw table that existed before this
                                // call; the index command below runs either way.
                                if (tableExists)
                                {
                                    // Create the column on the data table.
                                    c.Execute(GetAddColumnCommand(table, column));
                                }

                                if (column.IsIndexed)
                                {
                                    c.Execute(GetCreateIndexedColumnCommand(table, column));
                                }
                            }

                            if (column.IsIndexed && column.InternalDataType != "Dynamic" && column.InternalDataType != "Text")
                            {
                                // Dynamic & Text columns are not indexed.
                                if (c.ExecuteScalarInt(GetCreateIndexedColumnCommand(table, column)) > 0)
                                {
                                    logger.Info("Created index for column " + column.ColumnName);
                                }
                            }
                        }

                        if (tableHasChanged | force)
                        {
                            logger.Info("Table has changed (force: " + force + ")");

                            // The view is always dropped before it is created, so a rebuild
                            // replaces any earlier view.
                            c.Execute(GetDropChangeTrackingDataViewCommand(table));
                            c.Execute(GetCreateChangeTrackingDataViewCommand(table));

                            if (SupportAuditing && table.IsCustomerTable)
                            {
                                c.Execute(GetDropAuditTriggerDataTableCommand(table));
                                c.Execute(GetCreateAuditTriggerDataTableCommand(table));
                            }

                            // Download-only tables lose their triggers. Upload-only and
                            // bidirectional tables get insert and delete triggers, plus an update
                            // trigger only when they have non-key columns.
                            if (table.SyncDirection == SyncDirection.DownloadOnly)
                            {
                                c.Execute(GetDropChangeTrackingDataViewUpdateTriggerCommand(table));
                                c.Execute(GetDropChangeTrackingDataViewInsertTriggerCommand(table));
                                c.Execute(GetDropChangeTrackingDataViewDeleteTriggerCommand(table));
                            }

                            if (table.SyncDirection == SyncDirection.UploadOnly || table.SyncDirection == SyncDirection.Bidirectional)
                            {
                                if (table.NonPrimaryKeyColumns.Any())
                                {
                                    c.Execute(GetCreateChangeTrackingDataViewUpdateTriggerCommand(table));
                                }

                                c.Execute(GetCreateChangeTrackingDataViewInsertTriggerCommand(table));
                                c.Execute(GetCreateChangeTrackingDataViewDeleteTriggerCommand(table));
                            }

                            // A CheckDatabase failure is only logged, and the transaction still
                            // completes.
                            if (!c.CheckDatabase())
                            {
                                logger.Warn("CheckDatabase reported a problem");
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error updating local schema.");
                throw;
            }

            try
            {
                if (resetAnchor)
                {
                    using (var connection = databaseFactory.GetConnection())
                    {
                        connection.ExecuteInTransaction(c =>
                        {
                            logger.Debug("Anchor reset for {0}.", table.TableName);

                            c.SetInsertAnchorValue(table.TableName, 0);
                            c.SetUpdateAnchorValue(table.TableName, 0);
                            c.SetDeleteAnchorValue(table.TableName, 0);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error resetting anchors.");
                throw;
            }
        }
        #endregion

        #region Events
        protected virtual void OnComplete(SyncChangesResult result)
        {
            try
            {
                if (this.Complete != null)
                {
                    this.Complete(this, new SyncResultEventArgs(result));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// This overload keeps the current percentages and skips raising when the text is
        /// unchanged. In read-only mode the stored text carries the "RO " prefix, so the comparison
        /// is made against the prefixed value.
        /// </summary>
        protected virtual void OnProgress(string message)
        {
            if (message == SyncMessage)
            {
                return;
            }

            SyncMessage = (ReadOnly ? "RO " : "") + message;
            RaiseOnProgress();
        }

        /// <summary>
        /// Setting a new overall percentage resets SubProgress to 0.
        /// </summary>
        protected virtual void OnProgress(string message, int progress)
        {
            if (message == SyncMessage && SyncProgress == progress)
            {
                return;
            }

            SyncMessage = (ReadOnly ? "RO " : "") + message;
            SyncProgress = progress;
            SyncSubProgress = 0;

            RaiseOnProgress();
        }

        protected virtual void OnProgress(string message, int progress, int subProgress)
        {
            if (message == SyncMessage && SyncProgress == progress && subProgress == SyncSubProgress)
            {
                return;
            }

            SyncMessage = (ReadOnly ? "RO " : "") + message;
            SyncProgress = progress;
            SyncSubProgress = subProgress;

            RaiseOnProgress();
        }

        /// <summary>
        /// Logs every raised step at debug level, then notifies subscribers.
        /// </summary>
        private void RaiseOnProgress()
        {
            logger.Debug($"{SyncMessage} - {SyncProgress}%");
            if (Progress != null)
            {
                try
                {
                    Progress(this, new SyncEventArgs { Message = SyncMessage, Progress = SyncProgress, SubProgress = SyncSubProgress });
                }
                catch
                {
                }
            }
        }

        protected virtual void OnFailure(Exception ex)
        {
            if (Failure != null)
            {
                try
                {
                    Failure(this, new SyncEngineFailureEventArgs(ex));
                }
                catch
                {
                }
            }
        }

        protected virtual void OnUnauthenticated()
        {
            if (Unauthenticated != null)
            {
                try
                {
                    Unauthenticated(this, EventArgs.Empty);
                }
                catch
                {
                }
            }
        }

        protected virtual void OnFlagsCleared(DeviceFlags flags)
        {
            if (FlagsCleared != null)
            {
                try
                {
                    FlagsCleared(this, new SyncEngineFlagsEventArgs(flags));
                }
                catch
                {
                }
            }
        }
        #endregion

        /// <summary>
        /// Stops the worker first, so the communicator and the queue signal are disposed only after
        /// the worker has ended or the 60-second wait has passed.
        /// </summary>
        public void Dispose()
        {
            Stop();

            communicator?.Dispose();
            communicator = null;
            queueNewItemsSignal.Dispose();

            _cancellationTokenSource?.Dispose();
        }

        #region Protected logic - Database

        /// <summary>
        /// Counts the Raw-table rows that match the entity's primary key.
        /// </summary>
        protected bool EntityExists(IEntityConnection connection, SyncSchemaTable table, EntityStub entity)
        {
            var count = connection.ExecuteScalar<int>(GetExistsSql(table, entity));
            return count > 0;
        }

        protected long GetChangeTrackingAnchorForEntity(IEntityConnection connection, SyncSchemaTable table, EntityStub entity)
        {
            return connection.ExecuteScalar<long>(GetChangeTrackingAnchorSql(table, entity));
        }

        /// <summary>
        /// Parameters are the primary-key values followed by the non-key values; UpdateEntity uses
        /// the reverse order, and DeleteEntity uses keys only. For example, key Id with columns
        /// Name and Price gives insert p1=Id, p2=Name, p3=Price and update p1=Name, p2=Price,
        /// p3=Id.
        /// </summary>
        protected void InsertEntity(IEntityConnection connection, string insertSql, SyncSchemaTable table, EntityStub entity)
        {
            connection.Execute(new DBCommand(insertSql, GetValuesForColumns(entity, table.PrimaryKeyColumns, table.NonPrimaryKeyColumns)));
        }

        /// <summary>
        /// The post hooks take only the key parameters and use the entity's own table name. Errors
        /// are logged, not rethrown, so one failing hook does not stop the remaining rows.
        /// </summary>
        protected void InsertPostEntity(IEntityConnection connection, SyncSchemaTable table, EntityStub entity)
        {
            try
            {
                var postInsertSql = GetPostInsertSql(table, entity.TableName);
                if (!string.IsNullOrWhiteSpace(postInsertSql))
                {
                    connection.Execute(new DBCommand(postInsertSql, GetValuesForColumns(entity, table.PrimaryKeyColumns)));
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Error executing post insert for table {table.TableName}");
            }
        }

        protected void UpdateEntity(IEntityConnection connection, string updateSql, SyncSchemaTable table, EntityStub entity)
        {
            connection.Execute(new DBCommand(updateSql, GetValuesForColumns(entity, table.NonPrimaryKeyColumns, table.PrimaryKeyColumns)));
        }

        protected void UpdatePostEntity(IEntityConnection connection, SyncSchemaTable table, EntityStub entity)
        {
            try
            {
                var postUpdateSql = GetPostUpdateSql(table, entity.TableName);
                if (!string.IsNullOrWhiteSpace(postUpdateSql))
                {
                    connection.Execute(new DBCommand(postUpdateSql, GetValuesForColumns(entity, table.PrimaryKeyColumns)));
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Error executing post update for table {table.TableName}");
            }
        }

        protected void DeleteEntity(IEntityConnection connection, string deleteSql, SyncSchemaTable table, EntityStub entity)
        {
            connection.Execute(new DBCommand(deleteSql, GetValuesForColumns(entity, table.PrimaryKeyColumns)));
        }

        protected void DeletePostEntity(IEntityConnection connection, SyncSchemaTable table, EntityStub entity)
        {
            try
            {
                var postDeleteSql = GetPostDeleteSql(table, entity.TableName);
                if (!string.IsNullOrWhiteSpace(postDeleteSql))
                {
                    connection.Execute(new DBCommand(postDeleteSql, GetValuesForColumns(entity, table.PrimaryKeyColumns)));
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Error executing post delete for table {table.TableName}");
            }
        }

        /// <summary>
        /// IsFirstSync may come back as a bool or as a 64-bit integer depending on the provider;
        /// the integer form counts as true only when it equals 1. A failed read is logged and
        /// returns null, and HasTableChanges then treats every table as having no state.
        /// </summary>
        protected SyncTableState[] GetTableStates(IEntityConnection connection)
        {
            try
            {
                var query = DBQuery.SelectFields("TableName", "State", "IsFirstSync").From("velvobex_TableState");
                return connection.ExecuteEntities(query).Select(e => new SyncTableState
                {
                    TableName = e["TableName"].ToString(),
                    State = (SyncState)Convert.ToInt32(e["State"]),
                    IsFirstSync = e["IsFirstSync"] is bool ? (bool)e["IsFirstSync"] : (long)e["IsFirstSync"] == 1
                }).ToArray();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error getting table states.");
                return null;
            }
        }

        /// <summary>
        /// Returns null when the table has no row and Critical when the read fails, so
        /// SetTableState updates rather than inserts after a read error.
        /// </summary>
        protected SyncState? GetTableState(IEntityConnection connection, string tableName)
        {
            try
            {
                var query = DBQuery.SelectFields("TableName", "State", "IsFirstSync").From("velvobex_TableState").WhereFieldEquals("TableName", DBParam.ParamWithValue(tableName));
                var state = connection.ExecuteEntities(query).Select(e => new SyncTableState
                {
                    TableName = e["TableName"].ToString(),
                    State = (SyncState)Convert.ToInt32(e["State"]),
                    IsFirstSync = e["IsFirstSync"] is bool ? (bool)e["IsFirstSync"] : (long)e["IsFirstSync"] == 1
                }).SingleOrDefault();
                if (state == null)
                {
                    return null;
                }

                return state.State;
            }
            catch
            {
                return SyncState.Critical;
            }
        }

        protected void SetTableState(IEntityConnection connection, string tableName, SyncState state)
        {
            SetTableState(connection, tableName, state, null);
        }

        /// <summary>
        /// Updates the existing row, changing IsFirstSync only when a value is given; otherwise it
        /// inserts a row whose IsFirstSync defaults to true. The read and the write run inside one
        /// ExecuteInTransaction call on the given connection.
        /// </summary>
        protected void SetTableState(IEntityConnection connection, string tableName, SyncState state, bool? isFirstSync)
        {
            logger.Debug("Setting {0} to state {1}", tableName, state);

            connection.ExecuteInTransaction(c =>
            {
                var currentState = GetTableState(c, tableName);
                if (currentState != null)
                {
                    var query = DBQuery.Update("velvobex_TableState")
                                       .Set("State", DBParam.ParamWithValue(state));
                    if (isFirstSync.HasValue)
                    {
                        query.Set("IsFirstSync", DBParam.ParamWithValue(isFirstSync.Value));
                    }

                    c.Execute(query.WhereFieldEquals("TableName", DBParam.ParamWithValue(tableName)));
                }
                else
                {
                    c.Execute(DBQuery.InsertInto("velvobex_TableState")
                                     .Fields("TableName", "State", "IsFirstSync")
                                     .Values(DBParam.ParamWithValue(tableName), DBParam.ParamWithValue(state), DBParam.ParamWithValue(isFirstSync.GetValueOrDefault(true))));
                }
            });
        }

        /// <summary>
        /// Builds a count query on the Raw table with one parameterized equality per primary-key
        /// column, all of which must match.
        /// </summary>
        protected DBQuery GetExistsSql(SyncSchemaTable table, EntityStub entity)
        {
            var query = DBQuery.SelectCount().From(table.TableName + SyncEngine.TableSuffix);
            query.IgnoreScript = true;

            var comparisons = new List<DBComparison>();
            foreach (var column in table.PrimaryKeyColumns)
            {
                comparisons.Add(DBComparison.Compare(DBField.Field(column.ColumnName), Compare.Equal, DBParam.ParamWithValue(entity[column.ColumnName])));
            }

            query.WhereAll(comparisons.ToArray());
            return query;
        }
        #endregion

        #region Optional and editable sync logic providers

        /// <summary>
        /// The default hooks do nothing; callers skip empty SQL and a null command.
        /// </summary>
        protected virtual string GetPreSyncSql(SyncSchemaTable table, string tableName)
        {
            return string.Empty;
        }

        /// <summary>
        /// A subclass command may return a TablesToSync column to queue follow-up syncs for the
        /// listed tables.
        /// </summary>
        protected virtual DBCommand GetPostSyncCommand(SyncSchemaTable table, SyncDeviceType deviceType)
        {
            return null;
        }

        protected virtual string GetPostInsertSql(SyncSchemaTable table, string tableName)
        {
            return string.Empty;
        }

        protected virtual string GetPostUpdateSql(SyncSchemaTable table, string tableName)
        {
            return string.Empty;
        }

        protected virtual string GetPostDeleteSql(SyncSchemaTable table, string tableName)
        {
            return string.Empty;
        }

        #endregion

        #region Local logic

        /// <summary>
        /// Turns the entity's values for the given column sets, in order, into parameters named p1,
        /// p2 and so on, numbered across all sets. Known SQL type names map to a DbType; any other
        /// type leaves the parameter's default DbType.
        /// </summary>
        private List<DBParameter> GetValuesForColumns(EntityStub entity, params List<SyncSchemaColumn>[] columns)
        {
            var list = new List<DBParameter>();

            var parameter = 1;

            foreach (var set in columns)
            {
                foreach (var column in set)
                {
                    var value = entity[column.ColumnName];
                    var param = new DBParameter();
                    param.Value = value;
                    param.ParameterName = "p" + parameter;

                    if (column.DataType == "datetime")
                    {
                        param.DbType = DbType.DateTime;
                    }
                    else if (column.DataType == "datetimeoffset")
                    {
                        param.DbType = DbType.DateTimeOffset;
                    }
                    else if (column.DataType == "uniqueidentifier")
                    {
                        param.DbType = DbType.Guid;
                    }
                    else if (column.DataType == "nvarchar")
                    {
                        param.DbType = DbType.String;
                    }
                    else if (column.DataType == "decimal")
                    {
                        param.DbType = DbType.Decimal;
                    }
                    else if (column.DataType == "int")
                    {
                        param.DbType = DbType.Int32;
                    }
                    else if (column.DataType == "bigint")
                    {
                        param.DbType = DbType.Int64;
                    }
                    else if (column.DataType == "bit")
                    {
                        param.DbType = DbType.Boolean;
                    }
                    else if (column.DataType == "binary" || column.DataType == "varbinary" || column.DataType == "timestamp")
                    {
                        param.DbType = DbType.Binary;
                        // The condition groups as (binary with length 8) or timestamp. For such a
                        // column, a value that arrived as a 64-bit integer is sent as Int64
                        // instead of binary.
                        if (column.DataType == "binary" && column.MaxLength == 8 || column.DataType == "timestamp")
                        {
                            if (value is Int64)
                            {
                                param.Value = value;
                                param.DbType = DbType.Int64;
                            }
                        }
                    }

                    list.Add(param);

                    parameter++;
                }
            }

            return list;
        }
        #endregion
    }
}
