/*
 * Runs a table-backed list dialog whose data steps can each be replaced by script functions. On
 * data binding it first resolves the table name, then loads entities, because the default query
 * needs that name. Loading builds a query, lets the subclass and then the script filter it, and
 * executes it. It wraps the rows in a grouped observable collection and calls the script load
 * hooks before publishing Entities. Replacing Entities disposes the previous collection. Search
 * text edits trigger a Refresh once typing has paused for one second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Velvobex.Portable.Commands;
using Velvobex.Portable.Database;
using System.Windows.Input;
using Velvobex.Portable.Query;
using System.Collections;
using Velvobex.Portable.Repositories;
using System.Threading;
using System.Linq.Expressions;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.Views;

namespace Velvobex.Portable.Model.ViewModel
{
    public class UpdateableDialogViewModel<T> : DialogViewModel, ISearchableView, IUpdateableViewModel where T : class
    {
        private readonly IEntityRepository _entityRepository;
        public IEntityRepository EntityRepository
        {
            get { return _entityRepository; }
        }
        public UpdateableDialogViewModel(ILifetimeScope lifetime)
            : base(lifetime)
        {
            // The repository is resolved once from the scope and is used only to build the default
            // table query.
            _entityRepository = lifetime.Resolve<IEntityRepository>();

        }


        #region Data Binding

        private object _selectedEntity;
        private string _searchText;
        private bool _ignoreSearchText;
        private string _tableName;
        private IEntityObservableCollection<T> _entities;
        private bool showSearch;

        protected override void OnDataBound()
        {
            base.OnDataBound();

            // The page config "table" key takes precedence; the script's GetTable is consulted
            // only when that key is absent.
            if (_pageConfig.ContainsKey("table"))
                _tableName = _pageConfig["table"].ToString();
            else if (FunctionExists("GetTable"))
                _tableName = CallFunction("GetTable").ToString();

            if (FunctionExists("LoadEntities"))
                CallFunction("LoadEntities");
            else
                LoadEntities();
        }

        public virtual string TableName
        {
            get { return _tableName; }
        }

        public bool ShowListViewHeader { get; set; } = false;

        public override string CodeFriendlyTableName
        {
            get
            {
                if (String.IsNullOrWhiteSpace(TableName))
                    return "";
                // Example: "ab_Orders" has its underscore at index 2, so Substring(3) gives
                // "Orders". A name without an underscore gives IndexOf -1, so the whole name is
                // returned.
                return TableName.Substring(TableName.IndexOf("_", StringComparison.Ordinal) + 1);

            }
        }


        public IEntityObservableCollection<T> Entities
        {
            get { return _entities; }
            set
            {
                // This is a reference comparison. Assigning the same collection again does
                // nothing, not even cleanup.
                if (_entities != value)
                {
                    if (_entities != null)
                    {
                        var oldEntities = _entities;
                        // The old collection is kept in a local so the deferred cleanup still
                        // reaches it after the field is replaced. SurveyBuilder clients, and any
                        // client type with the SystemDesigner flag, clean up synchronously; all
                        // others clean up on the thread pool.
                        if (DeviceInfo.ClientType == SyncDeviceType.SurveyBuilder
                            || (DeviceInfo.ClientType & SyncDeviceType.SystemDesigner) == SyncDeviceType.SystemDesigner)
                        {
                            oldEntities.Cleanup();
                        }
                        else
                        {
                            Task.Run(delegate
                            {
                                oldEntities.Cleanup();
                            });
                        }
                    }

                    _entities = value;

                    RaisePropertyChanged(() => Entities);
                }

            }
        }

        /// <summary>
        /// The default of 100 is passed to each collection that LoadEntities builds. The setter
        /// also pushes the value into the current collection's groups.
        /// </summary>
        private int _maxGroupSize = 100;
        public int MaxGroupSize
        {
            get { return _maxGroupSize; }
            set
            {
                _maxGroupSize = value;
                if (Entities != null)
                    Entities.Groups.MaxGroupSize = value;
                RaisePropertyChanged(() => MaxGroupSize);
            }
        }

        public T SelectedEntity
        {
            get { return (T)_selectedEntity; }
            set
            {
                if (_selectedEntity != value)
                {
                    _selectedEntity = value;
                    RaisePropertyChanged(() => SelectedEntity);
                }
            }
        }
        public bool ShowSearch
        {
            // Non-empty search text keeps the search visible whatever the flag was set to.
            get { return showSearch || !String.IsNullOrEmpty(_searchText); }
            set
            {
                showSearch = value;
                RaisePropertyChanged(() => ShowSearch);
            }
        }
        public bool IgnoreSearchText
        {
            get { return _ignoreSearchText; }
            set
            {
                _ignoreSearchText = value;
                RaisePropertyChanged(() => IgnoreSearchText);
            }
        }
        public string SearchText
        {
            get { return _searchText; }
            set
            {
                if (_searchText != value)
                {
                    _searchText = value;
                    showSearch = !String.IsNullOrEmpty(value);
                    RaisePropertyChanged(() => SearchText);
                    RaisePropertyChanged(() => ShowSearch);
                    // Each edit moves the deadline one second past the latest keystroke, which
                    // debounces the search.
                    _searchStart = DateTime.Now.AddMilliseconds(1000);

                    // If a waiting task already exists, only the deadline moves. That task reads
                    // the new deadline in its loop.
                    if (_searchQueued > 0)
                        return;

                    Interlocked.Increment(ref _searchQueued);

                    // The setter's thread blocks until the previous search task, which may still
                    // be refreshing, has finished.
                    if (_searchTask != null && !_searchTask.IsCompleted)
                        _searchTask.Wait();

                    _searchStart = DateTime.Now.AddMilliseconds(1000);

                    _searchTask = Task.Run(delegate
                    {
                        while (true)
                        {
                            // Example: an edit at t sets the deadline to t+1000, and a second edit
                            // at t+400 moves it to t+1400. The task sleeps 1000 ms, finds 400 ms
                            // left, sleeps again, and then breaks out.
                            var delay = _searchStart - DateTime.Now;
                            // The total remaining time of the TimeSpan is checked, so the loop
                            // ends only once the deadline has passed.
                            if (delay.TotalMilliseconds <= 0)
                                break;

                            Task.Delay(delay).Wait();
                        }
                        // The counter is decremented before Refresh, so an edit made during the
                        // refresh queues a new task. That task waits for this one at the Wait
                        // above.
                        Interlocked.Decrement(ref _searchQueued);

                        // Refresh runs on a thread-pool thread. Entities is assigned through the
                        // dispatcher only when _reloadOnMainThread is set.
                        Refresh();
                    });
                }
            }
        }

        DateTime _searchStart;
        int _searchQueued;
        Task _searchTask;

        public virtual ICommand SelectedEntityChangedCommand
        {
            get
            {
                // A new command is built on each get. Null parameters are ignored, and script
                // exceptions are logged rather than thrown to the caller.
                return new RelayCommand<object>(e =>
                {
                    if (e == null)
                        return;
                    try
                    {
                        CallFunction("SelectedEntityChanged", e);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "SelectedEntityChanged");
                    }
                });
            }
        }

        public virtual ICommand SelectedEntitiesChangedCommand
        {
            get
            {
                return new RelayCommand<List<object>>(e =>
                {
                    if (e == null)
                        return;
                    try
                    {
                        CallFunction("SelectedEntitiesChanged", e);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "SelectedEntitiesChanged");
                    }
                });
            }
        }

        /// <summary>
        /// Subclasses can override this to load from a query other than the whole table named by
        /// TableName.
        /// </summary>
        protected virtual DBSelectQuery GetQueryForDataSource()
        {
            return EntityRepository.GetQueryForTable(TableName);
        }

        protected virtual void LoadEntities()
        {


            var query = GetQueryForDataSource();

            // The subclass hook edits the query first; the script's ApplyFilter then receives the
            // same query object to change further.
            OnApplyFilter(query);

            if (FunctionExists("ApplyFilter"))
                CallFunction("ApplyFilter", query);


            IEntityCollection<T> entities;
            // The connection is disposed as soon as ExecuteEntities returns.
            using (var entityConnection = DatabaseFactory.GetConnection())
                entities = entityConnection.ExecuteEntities<T>(query);


            string autoGroupField = null;
            if (FunctionExists("GetGroup"))
            {
                var res = CallFunction("GetGroup");
                if (res != null)
                {
                    autoGroupField = res.ToString();
                }
            }
            IComparer groupByComparer = null;
            if (FunctionExists("GetGroupComparer"))
            {
                var res = CallFunction("GetGroupComparer");
                if (res != null)
                {
                    // The "as" cast turns a result that is not an IComparer into a null comparer
                    // instead of an exception.
                    groupByComparer = res as IComparer;
                }
            }

            var entitiesObservable = new EntityObservableCollection<T>(entities, autoGroupField, groupByComparer, MaxGroupSize);

            var firstEntity = entities.FirstOrDefault();
            // EntityLoaded receives null when the query returns no rows.
            if (FunctionExists("EntityLoaded"))
                CallFunction("EntityLoaded", firstEntity);

            // Only a result of exactly one row is selected automatically; otherwise the current
            // selection is left as it was.
            if (entities.Count == 1)
                SelectedEntity = firstEntity;

            // The script gets the new collection before it becomes Entities, so it can adjust it
            // before bindings see it.
            if (FunctionExists("EntitiesLoaded"))
                CallFunction("EntitiesLoaded", entitiesObservable);

            if (_reloadOnMainThread)
            {
                // When the assignment is queued, Entities may still hold the old collection after
                // LoadEntities returns.
                DispatcherService.BeginInvoke(() => Entities = entitiesObservable);
            }
            else
                Entities = entitiesObservable;


        }

        /// <summary>
        /// A script LoadEntities function replaces the built-in load here too, the same as in
        /// OnDataBound.
        /// </summary>
        public void Refresh()
        {
            if (FunctionExists("LoadEntities"))
                CallFunction("LoadEntities");
            else
                LoadEntities();
        }

        public bool IsRefreshing { get; set; }

        public virtual ICommand RefreshCommand
        {
            get
            {
                return new RelayCommand<object>(e =>
                {
                    Refresh();
                    // The flag is cleared and announced only after Refresh has returned.
                    IsRefreshing = false;
                    RaisePropertyChanged(() => IsRefreshing);
                });
            }
        }



        /// <summary>
        /// This empty hook lets subclasses add conditions before the script's ApplyFilter runs.
        /// </summary>
        protected virtual void OnApplyFilter(DBSelectQuery query)
        {



        }



        #endregion
        #region Search Events
        public void SearchActivated(string queryText)
        {
            // Going through the setter gives search activation the same debounced refresh as
            // typing.
            SearchText = queryText;
        }


        #endregion

        #region IUpdateableViewModel Members

        object IUpdateableViewModel.SelectedEntity
        {
            get { return SelectedEntity; }
        }

        #endregion
        public override void Cleanup()
        {
            // With _reloadOnMainThread set, the entity cleanup is queued. SelectedEntity is
            // cleared and base.Cleanup runs at once, possibly before the entities are cleaned up.
            if (_reloadOnMainThread)
            {
                DispatcherService.BeginInvoke(() =>
                {
                    CleanupEntities();
                });
            }
            else
                CleanupEntities();
            SelectedEntity = null;
            base.Cleanup();
        }
        /// <summary>
        /// Any exception, such as when no collection is loaded, is logged as a warning instead of
        /// being thrown.
        /// </summary>
        private void CleanupEntities()
        {
            try
            {
                Entities.Cleanup();
                Entities = null;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Error cleaning up entity group. {0}", ex.Message);
            }
        }
    }
}
