/*
 * Holds one row as a name-to-value map tied to a table name, records which columns changed,
 * notifies listeners, calls optional script functions, and writes itself back to the database.
 * Values pass through the indexer setter to SetValue, and changes reported to OnPropertyChanged
 * are recorded in _changedColumns, which drives AutoSave, events and script hooks. Save resolves a
 * connection and schema, then WriteChanges turns the recorded changes into an INSERT, UPDATE or
 * DELETE and calls Reset. BeginInitialize and EndInitialize bracket bulk loading so loaded values
 * are not recorded as changes. Services such as the schema, script repository and dispatcher come
 * from Bootstrapper.Container.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Autofac;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Script;
using Velvobex.Portable.Serialization;
using Velvobex.Portable.Services;
using System.Text.RegularExpressions;
using Velvobex.Portable.UI;

namespace Velvobex.Portable.Database
{
    /// <summary>
    /// Identity is the table name plus the "Id" value unless DisableIdentity is set. Change state
    /// is held in the flags and change map below; most reads and writes of shared maps take
    /// _syncRoot.
    /// </summary>
    public class Entity : EntityStub, INotifyPropertyChanged, IFormattable, IDynamicProperty
    {
        #region Private Members

        /// <summary>
        /// Set by the constructor and cleared by Reset, so a fresh entity is inserted on its first
        /// Save.
        /// </summary>
        private bool _isNew;
        /// <summary>
        /// Set only by Delete and cleared only by Reset.
        /// </summary>
        private bool _isDeleted;
        /// <summary>
        /// Set by OnPropertyChanged for names not starting with "!", so those names alone never
        /// make ValueChanged return true.
        /// </summary>
        private bool _hasChanges;
        /// <summary>
        /// True between BeginInitialize and EndInitialize; it stops change tracking and lets byte
        /// arrays of any size be stored inline.
        /// </summary>
        private bool _initializing;
        /// <summary>
        /// Copies of UseScriptEngine and DisableEvents taken by BeginInitialize and put back by
        /// EndInitialize.
        /// </summary>
        private bool _useScriptEngine;
        private bool _disableEvents;
        /// <summary>
        /// Script prefix: the table name after its first underscore, e.g. "app_Order" gives
        /// "Order"; with no underscore IndexOf returns -1, so the whole name is kept.
        /// </summary>
        private readonly string _friendlyName;
        /// <summary>
        /// Name and value of the assignment in progress; a repeat of the same assignment while it
        /// is set is ignored by the indexer setter.
        /// </summary>
        private Tuple<string, object> _settingValue;
        /// <summary>
        /// Per column, the value before the first change and the latest value since the last Reset.
        /// </summary>
        private readonly Dictionary<string, EntityPropertyChange> _changedColumns = new Dictionary<string, EntityPropertyChange>();
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Static, so one dispatcher is cached for every entity once it has been resolved.
        /// </summary>
        private static IDispatcherService _dispatcherService;

        #endregion

        /// <summary>
        /// With no table name there is no script prefix and the script engine stays off.
        /// </summary>
        public Entity()
            :this(null)
        {
        }

        public Entity(string tableName)
            : base(tableName)
        {
            _isNew = true;
            if (!string.IsNullOrWhiteSpace(this.TableName))
            {
                _friendlyName = this.TableName.Substring(this.TableName.IndexOf("_", StringComparison.Ordinal) + 1);
                // Script functions are enabled only for entities bound to a table.
                UseScriptEngine = true;
            }
        }

        #region Public Members

        [BoisMember(false)]
        public bool UseScriptEngine { get; set; }

        [BoisMember(false)]
        public bool AutoSave { get; set; }

        [BoisMember(false)]
        public bool DisableEvents { get; set; }

        [BoisMember(false)]
        public bool DisableIdentity { get; set; }

        [BoisMember(false)]
        public override object this[string propertyName]
        {
            get
            {
                if (propertyName == null)
                    return null;
                
                // Names starting with "$" are computed by a script function; when the script
                // engine is off they fall through to an ordinary stored-value lookup.
                if (propertyName.StartsWith("$") && UseScriptEngine)
                {
                    if (!UseScriptEngine)
                        return null;
                    
                    var functionName = propertyName.Substring(1);
                    // The script receives the entity and the full "$" name, e.g. "$Total" on table
                    // "app_Order" calls "Order.Total".
                    return CallEntityFunction(functionName, propertyName);
                }

                var v = GetValue(propertyName);
                var ebh = v as EntityBinaryHolder;
                // Large binaries are kept as holders and handed to callers as a stream, so readers
                // never see the holder object.
                return (ebh != null) ? ebh.GetBinaryStream(null) : v;
            }
            set
            {
                if (propertyName == null)
                    return;
                
                // Writing "$Name" calls the script setter "Set_Name" and stores nothing; with
                // scripts off the write is dropped.
                if (propertyName.StartsWith("$", StringComparison.Ordinal))
                {
                    if (!UseScriptEngine)
                        return;
                    
                    var functionName = propertyName.Substring(1);
                    CallEntityFunction("Set_" + functionName, value);
                    return;
                }

                lock (_syncRoot)
                {
                    // Stops a re-entrant write of an equal value to the same property, e.g. a
                    // PropertyChanged handler writing the value back, from looping. The guard has
                    // one slot per entity, so only the innermost assignment is remembered.
                    if (_settingValue != null && _settingValue.Item1 != null &&
                        _settingValue.Item1.Equals(propertyName, StringComparison.Ordinal))
                    {
                        if (value == null)
                        {
                            if (_settingValue.Item2 == null)
                                return;
                        }
                        else
                        {
                            if (value.Equals(_settingValue.Item2))
                                return;
                        }
                    }
                }
                try
                {
                    // Recorded before the old value is read so that any nested set triggered by
                    // this one can see it.
                    _settingValue = new Tuple<string, object>(propertyName, value);
                    var oldvalue = GetValue(propertyName);

                    // Holder storage is used for byte arrays longer than 1000 bytes outside
                    // initialization, for any Stream, and for holders; e.g. a 1500-byte array
                    // becomes a holder while a 500-byte array is stored directly.
                    if (((value is byte[]) && (((byte[])value).Length > 1000) && !_initializing)
                        || (value is Stream || value is EntityBinaryHolder))
                    {
                        var holder = oldvalue as EntityBinaryHolder;
                        // A new holder replaces the value when none exists yet or when a holder is
                        // assigned directly.
                        if (holder == null || (value is EntityBinaryHolder))
                        {
                            if (value is byte[])
                                holder = new EntityBinaryHolder(null, (byte[])value);
                            else if (value is Stream)
                                holder = new EntityBinaryHolder(null, (Stream)value);
                            else
                                holder = (EntityBinaryHolder)value;

                            SetValue(propertyName, holder);
                        }
                        else
                        {
                            // The existing holder is reused and only its content replaced;
                            // SetValue is skipped, so the change is reported here by hand.
                            if (value is byte[])
                                holder.SetBinary(null, (byte[])value);
                            else
                                holder.SetBinary(null, (Stream)value);

                            // Old and new value are the same holder, so WriteChanges later sees
                            // this column both as a binary write and as a holder whose temporary
                            // storage must be reset.
                            OnPropertyChanged(propertyName, oldvalue, holder);
                        }
                    }
                    else
                    {
                        // Replacing a holder with null or, outside initialization, a small byte
                        // array clears the holder's temporary storage before the plain value takes
                        // its place.
                        if (oldvalue is EntityBinaryHolder)
                        {
                            if (value == null || ((value is byte[]) && !_initializing))
                            {
                                ((EntityBinaryHolder)oldvalue).ResetTempStorage(null);
                            }
                        }

                        SetValue(propertyName, value);
                    }
                }
                finally
                {
                    // Cleared in finally so an exception during the set cannot leave the
                    // re-entrancy guard armed.
                    lock (_syncRoot)
                        _settingValue = null;
                }
            }
        }

        /// <summary>
        /// Loads the row referenced by a One or DynamicOne column. For One the parent table comes
        /// from the column's ReferenceTableId; for DynamicOne it is the table named by this
        /// entity's "TableName" value. Returns null when no row matches.
        /// </summary>
        public Entity GetParent(string propertyName)
        {
            var schema = GetSchema();
            if (schema == null)
                throw new InvalidOperationException("Cannot retrieve schema. Please try resyncing.");

            var table = schema[TableName];
            if (table == null)
                throw new InvalidOperationException("Cannot retrieve schema for " + TableName + ". Please try resyncing.");

            var column = table.Columns.SingleOrDefault(c => c.ColumnName == propertyName);
            if (column == null)
                throw new InvalidOperationException("Cannot find column " + propertyName + " on table " + TableName + ". Please try resyncing.");

            if (column.InternalDataType != "One" && !column.IsDynamicOne)
                throw new InvalidOperationException("Only One and DynamicOne data types can be used to load foreign objects.");

            // SingleOrDefault throws if more than one table matches the rule.
            var parentTable = schema.Tables.SingleOrDefault(s =>
                                                            (column.InternalDataType == "One" &&
                                                             s.TableId == column.ReferenceTableId)
                                                            ||
                                                            (column.IsDynamicOne &&
                                                             s.TableName == (string)this["TableName"]));

            if (parentTable == null)
                throw new InvalidOperationException("Cannot retrieve schema for table with id " +
                                                    column.ReferenceTableId +
                                                    ". Please try resyncing.");

            var repo = Bootstrapper.Container.Resolve<IEntityRepository>();

            var refid = this[propertyName];
            // DynamicOne references are strings whose first 36 characters are the Guid text;
            // anything after that is ignored, and shorter or blank strings yield null.
            if (column.IsDynamicOne && refid is string && refid != null)
            {
                var idValue = (string)refid;
                if (string.IsNullOrWhiteSpace(idValue) || idValue.Length < 36)
                    return null;
                
                refid = idValue.Substring(0, 36);
            }

            // String references are parsed to Guid; Guid.Parse throws on malformed text.
            refid = refid is string ? Guid.Parse(refid.ToString()) : refid;
            var query = repo.GetQueryForTable(parentTable.TableName);
            // Only the first primary key column of the parent table is compared.
            query.Where(
                DBField.Field(parentTable.TableName, parentTable.PrimaryKeyColumns[0].ColumnName),
                Compare.Equals,
                DBParam.ParamWithValue(refid));

            // The connection is disposed after FirstOrDefault has read the first match.
            using (var connection = Bootstrapper.Container.Resolve<IDatabaseFactory>().GetConnection())
                return connection.ExecuteEntities(query)
                    .FirstOrDefault();
        }

        /// <summary>
        /// Loads the rows of tableName whose propertyName column equals this entity's Id,
        /// converting a string Id to a Guid first.
        /// </summary>
        public EntityCollection GetChildren(string tableName, string propertyName)
        {
            var schema = GetSchema();
            if (schema == null)
                throw new InvalidOperationException("Cannot retrieve schema. Please try resyncing.");

            var table = schema[tableName];
            if (table == null)
                throw new InvalidOperationException("Cannot retrieve schema for " + tableName + ". Please try resyncing.");

            var column = table.Columns.SingleOrDefault(c => c.ColumnName == propertyName);
            if (column == null)
                throw new InvalidOperationException("Cannot find column " + propertyName + " on table " + tableName + ". Please try resyncing.");
            
            var repo = Bootstrapper.Container.Resolve<IEntityRepository>();
            var query = repo.GetQueryForTable(tableName);
            query.Where(
                DBField.Field(tableName, column.ColumnName),
                Compare.Equals,
                DBParam.ParamWithValue(this["Id"] is string ? Guid.Parse(this["Id"].ToString()) : this["Id"]));

            using (var connection = Bootstrapper.Container.Resolve<IDatabaseFactory>().GetConnection())
                return connection.ExecuteEntities(query);
        }

        /// <summary>
        /// Builds the same child filter as GetChildren without running it, so it can be embedded in
        /// another query.
        /// </summary>
        public DBComparison GetChildrenIdQuery(string tableName, string propertyName)
        {
            var schema = GetSchema();
            if (schema == null)
                throw new InvalidOperationException("Cannot retrieve schema. Please try resyncing.");

            var table = schema[tableName];
            if (table == null)
                throw new InvalidOperationException("Cannot retrieve schema for " + tableName + ". Please try resyncing.");

            var column = table.Columns.SingleOrDefault(c => c.ColumnName == propertyName);
            if (column == null)
                throw new InvalidOperationException("Cannot find column " + propertyName + " on table " + tableName + ". Please try resyncing.");

            Bootstrapper.Container.Resolve<IEntityRepository>();

            return DBComparison.Compare(
                DBField.Field(tableName, column.ColumnName),
                Compare.Equals,
                DBParam.ParamWithValue(this["Id"] is string ? Guid.Parse(this["Id"].ToString()) : this["Id"]));
        }

        /// <summary>
        /// Order matters: nothing is tracked while initializing; the change is recorded before
        /// AutoSave so the save can see it; AutoSave runs even when events are disabled; then
        /// listeners and the script hook "OnPropertyChanged" run. A save from AutoSave calls Reset,
        /// clearing the change record.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName, object oldValue, object newValue)
        {
            if (_initializing)
                return;

            // Names starting with "!" are recorded as changes but do not mark the entity dirty.
            if (!propertyName.StartsWith("!"))
                _hasChanges = true;

            UpdateChangedColumns(propertyName, oldValue, newValue);

            if (AutoSave)
                Save();
            
            if (DisableEvents)
                return;

            RaisePropertyChanged(propertyName);
            CallEntityFunction("OnPropertyChanged", propertyName, oldValue, newValue);
        }

        /// <summary>
        /// Each change is raised under both the indexer form "Item[name]" and the plain name, so
        /// bindings of either kind refresh. A "!" name also raises its "$" alias, e.g. "!Total"
        /// raises "Item[$Total]" and "$Total".
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            var raiseAction = new Action(
                () =>
                {
                    // A local copy keeps the invocation steady if a handler unsubscribes
                    // meanwhile.
                    PropertyChangedEventHandler copy = PropertyChanged;
                    if (copy == null)
                        return;
                    
                    copy(this, new PropertyChangedEventArgs("Item[" + propertyName + "]"));
                    copy(this, new PropertyChangedEventArgs(propertyName));
                    
                    if (!propertyName.StartsWith("!"))
                        return;
                    
                    copy(this, new PropertyChangedEventArgs("Item[$" + propertyName.Substring(1) + "]"));
                    copy(this, new PropertyChangedEventArgs("$" + propertyName.Substring(1)));
                });

            // With a dispatcher the event is queued via BeginInvoke and raised later; without one
            // it is raised at once on the calling thread.
            var disp = GetDispatcher();
            if (disp != null)
                disp.BeginInvoke(raiseAction);
            else
                raiseAction();
        }

        /// <summary>
        /// Resolved lazily and cached; when the container has no registration the result is null
        /// and resolution is tried again on the next call.
        /// </summary>
        private IDispatcherService GetDispatcher()
        {
            if (_dispatcherService == null && Bootstrapper.Container != null &&
                Bootstrapper.Container.IsRegistered<IDispatcherService>())
                _dispatcherService = Bootstrapper.Container.Resolve<IDispatcherService>();

            return _dispatcherService;
        }

        /// <summary>
        /// Keeps the first old value and updates only the new one, e.g. A to B to C is stored as
        /// old A, new C. Setting a column back to its original value still leaves it recorded.
        /// </summary>
        private void UpdateChangedColumns(string propertyName, object oldValue, object newValue)
        {
            lock (this._syncRoot)
            {
                if (!_changedColumns.ContainsKey(propertyName))
                    _changedColumns.Add(propertyName, new EntityPropertyChange(oldValue, newValue));
                else
                    _changedColumns[propertyName].NewValue = newValue;
            }
        }

        /// <summary>
        /// Static and resolved once, shared by all entities.
        /// </summary>
        static ISnippetRepository _snippetRepository;

        /// <summary>
        /// Calls the script function "&lt;prefix&gt;.&lt;name&gt;" with the entity inserted as
        /// first argument, e.g. "Order.OnBeforeSave"(entity, connection). Returns null when scripts
        /// are off, no repository is registered, the function does not exist, or the call throws;
        /// exceptions from the script are swallowed here.
        /// </summary>
        private object CallEntityFunction(string name, params object[] arguments)
        {
            if (!UseScriptEngine)
                return null;

            if (_snippetRepository == null && Bootstrapper.Container != null &&
                Bootstrapper.Container.IsRegistered<ISnippetRepository>())
                _snippetRepository = Bootstrapper.Container.Resolve<ISnippetRepository>();

            if (_snippetRepository == null || !UseScriptEngine) return null;
            var scriptEngine = _snippetRepository.GetScriptEngine();
            var scriptName = string.Format("{0}.{1}", _friendlyName, name);

            try
            {
                var parameters = new List<object> (arguments);
                parameters.Insert(0, this);
                return scriptEngine.HasFunction(scriptName) ? scriptEngine.CallFunction(scriptName, parameters.ToArray()) : null;
            }
            catch
            {
            }
            return null;
        }

        public bool IsDeleted
        {
            get { return _isDeleted; }
        }

        [BoisMember(false)]
        public bool IsNew
        {
            get
            {
                return _isNew;
            }
            set
            {
                _isNew = value;
            }
        }

        /// <summary>
        /// Reads through the base indexer, bypassing this class's "$" script lookup and
        /// holder-to-stream conversion.
        /// </summary>
        public bool IsNull(string columnName)
        {
            return base[columnName] == null;
        }

        /// <summary>
        /// Only marks the entity; the row is removed on the next Save. It does not go through
        /// OnPropertyChanged, so AutoSave does not fire and nothing is added to the change record.
        /// </summary>
        public virtual void Delete()
        {
            _isDeleted = true;
            RaisePropertyChanged("IsDeleted");
        }

        /// <summary>
        /// Stored through the indexer, so it is tracked as a change and triggers AutoSave when
        /// enabled.
        /// </summary>
        public virtual void Export(Guid deviceIdentifier)
        {
            this["__Export"] = deviceIdentifier;
        }

        public virtual void Processed(Guid deviceIdentifier)
        {
            this["__Processed"] = deviceIdentifier;
        }

        /// <summary>
        /// True when there are value changes or the entity is new or deleted, except when it is
        /// both new and deleted, since that row was never stored; e.g. new and deleted gives (true)
        /// &amp;&amp; (false || false) = false.
        /// </summary>
        public bool HasChanges
        {
            get
            {
                return (_hasChanges || _isNew || _isDeleted) && (!_isNew || !_isDeleted);
            }
        }

        /// <summary>
        /// Needs the dirty flag too, so after Reset or after changes made only through "!" names it
        /// returns false.
        /// </summary>
        public bool ValueChanged(string propertyName)
        {
            return _hasChanges && _changedColumns.ContainsKey(propertyName);
        }

        /// <summary>
        /// Marks the current values as matching the stored row; WriteChanges calls it after an
        /// insert or update.
        /// </summary>
        public override void Reset()
        {
            _hasChanges = false;
            _isNew = false;
            _isDeleted = false;

            lock (this._syncRoot)
                _changedColumns.Clear();
        }

        /// <summary>
        /// Every overload ends in the four-argument Save; unless given, parents and collections are
        /// not saved and binaries use the entity connection.
        /// </summary>
        public bool Save()
        {
            return Save((IEntityConnection)null);
        }

        public bool Save(bool saveRelations)
        {
            return Save(saveRelations, saveRelations);
        }

        public bool Save(bool saveParents, bool saveCollections)
        {
            return this.Save(null, saveParents, saveCollections, null);
        }

        public bool Save(IEntityConnection entityConnection)
        {
            return this.Save(entityConnection, null);
        }

        public bool Save(IEntityConnection entityConnection, IEntityConnection binaryConnection)
        {
            return this.Save(entityConnection, false, false, binaryConnection);
        }

        public bool Save(IEntityConnection entityConnection, bool saveRelations)
        {
            return this.Save(entityConnection, saveRelations, saveRelations, null);
        }

        public bool Save(IEntityConnection entityConnection, bool saveRelations, bool saveCollections)
        {
            return this.Save(entityConnection, saveRelations, saveCollections, null);
        }

        /// <summary>
        /// Returns false without touching the database when HasChanges is false. The return value
        /// reflects only this entity's own write, not related saves.
        /// </summary>
        public bool Save(IEntityConnection entityConnection, bool saveParents, bool saveCollections, IEntityConnection binaryConnection)
        {
            if (!HasChanges)
                return false;

            if (string.IsNullOrWhiteSpace(TableName))
                throw new NotSupportedException("Entities cannot be saved if no TableName is specified.");
            
            Synchronization.SyncSchemaTable table = null;

            // A connection created here is owned here and disposed in the finally block; a
            // passed-in connection is left open.
            bool createdConnection = null == entityConnection;
            if (createdConnection)
                entityConnection = Bootstrapper.Container.Resolve<IDatabaseFactory>().GetConnection();

            // The schema is loaded only for schema-aware connections; without it WriteChanges
            // cannot validate, type parameters or write binaries.
            if (entityConnection.UseSchema)
                table = GetTableSchema();

            // Runs before the Id is assigned, so the script can set its own Id first.
            if (UseScriptEngine)
                CallEntityFunction("OnBeforeSave", entityConnection);

            // Assigned through the indexer, so the new Id is recorded as a changed column and
            // inserted with the row.
            if (table != null && table.IsCustomerTable && this["Id"] == null)
                this["Id"] = Guid.NewGuid();

            try
            {
                var retVal = WriteChanges(entityConnection, table, binaryConnection ?? entityConnection);

                // Entities held as values are saved after this row, recursively with saveParents
                // true. A related entity without changes returns early, so the walk stops there.
                if (saveParents)
                {
                    foreach (var parent in _values.Where(k => k.Value is Entity).Select(k => k.Value).OfType<Entity>())
                    {
                        parent.Save(entityConnection, true, saveCollections, binaryConnection);
                    }
                }

                // Each child in an entity-collection value is saved after this row, with
                // collections forced on for deeper levels.
                if (saveCollections)
                {
                    foreach (var collection in _values.Where(k => k.Value is IEnumerable<Entity>).Select(k => k.Value)
                        .OfType<IEnumerable<Entity>>())
                    {
                        foreach (var child in collection)
                        {
                            child.Save(entityConnection, saveParents, true, binaryConnection);
                        }
                    }
                }

                if(UseScriptEngine)
                    CallEntityFunction("OnAfterSave", entityConnection);

                return retVal;
            }
            finally
            {
                if (createdConnection && entityConnection != null)
                {
                    entityConnection.Dispose();
                    entityConnection = null;
                }
            }
        }

        /// <summary>
        /// Turns the recorded changes into at most one INSERT, UPDATE or DELETE plus blob writes,
        /// then resets holders and, after inserts and updates, the change state.
        /// </summary>
        private bool WriteChanges(IEntityConnection entityConnection, Synchronization.SyncSchemaTable table, IEntityConnection binaryConnection)
        {
            HashSet<string> columns = null;
            Dictionary<string, object> unchangedValues;
            KeyValuePair<string, EntityPropertyChange>[] allChanges;

            // Takes a consistent snapshot of changes, unchanged values and schema column names
            // under the lock; the statements below run outside it.
            lock (_syncRoot)
            {
                var changedCols = new HashSet<string>(_changedColumns.Keys);

                allChanges = _changedColumns.ToArray();
                unchangedValues = new Dictionary<string, object>();
                
                var keys = _values.Keys.ToArray().Reverse();
                foreach (var columnName in keys)
                {
                    if (!_values.TryGetValue(columnName, out var v))
                        continue;

                    // Non-string enumerables such as collections and byte arrays are left out of
                    // the unchanged values used for row matching.
                    if (v is System.Collections.IEnumerable && !(v is string)) continue;
                    if (!changedCols.Contains(columnName))
                        unchangedValues.Add(columnName, v);
                }

                if (table != null)
                    columns =
                        new HashSet<string>(
                            table.Columns.Select(c => c.ColumnName));
            }

            // With a schema, only changes to real columns are kept. Without one, null entries and
            // enumerable new values are dropped, which includes byte arrays.
            var filteredChanges = columns != null
                                      ? allChanges.Where(k => columns.Contains(k.Key)).ToDictionary(
                                          k => k.Key,
                                          k => k.Value)
                                      : allChanges
                                        .Where(
                                            k =>
                                            k.Value != null &&
                                            !(k.Value.NewValue is System.Collections.IEnumerable &&
                                              !(k.Value.NewValue is string)))
                                        .ToDictionary(k => k.Key, k => k.Value);

            // The changes are split three ways: plain values go into the statement, new holders
            // are written as blobs, and replaced holders have their temporary storage reset
            // afterwards.
            var nonBinaryChanges = filteredChanges
                .Where(k => !(k.Value.NewValue is EntityBinaryHolder))
                .ToDictionary(s => s.Key, s => s.Value);

            var changesBinary = filteredChanges
                .Where(k => k.Value.NewValue is EntityBinaryHolder)
                .ToDictionary(s => s.Key, s => s.Value);

            var changesBinaryRevert = filteredChanges
                .Where(k => k.Value.OldValue is EntityBinaryHolder)
                .ToDictionary(s => s.Key, s => s.Value);

            // Column rules are checked with AssertValue before any write; deletes skip the check.
            if (!_isDeleted && table != null)
            {
                foreach (var change in nonBinaryChanges)
                {
                    var c = table[change.Key];
                    if (c != null)
                        c.AssertValue(change.Value.NewValue);
                }
            }

            var retVal = false;

            // An insert writes only recorded columns; success is at least one affected row.
            if (_isNew)
            {
                if (nonBinaryChanges.Any())
                {
                    var insertStatement = DBQuery.InsertInto(TableName)
                        .Fields(nonBinaryChanges.Select(s => s.Key).ToArray())
                        .Values(
                            nonBinaryChanges.Select(s => ConvertValueToDbType(table, s.Key, s.Value.NewValue)).ToArray());

                    retVal = entityConnection.Execute(insertStatement) > 0;
                }

                // Blobs are written after the insert because they are keyed by the first primary
                // key column of an existing row.
                if (table != null && changesBinary.Any())
                {
                    var primaryKey = table.PrimaryKeyColumns.First().ColumnName;

                    foreach (var change in changesBinary)
                    {
                        UpdateBlob(entityConnection, binaryConnection, primaryKey, change.Key,
                                   (EntityBinaryHolder)change.Value.NewValue);
                    }
                }
                else
                {
                    if (changesBinary.Any())
                        throw new NotImplementedException("Cannot insert binary values when the table schema is not available.");
                }

                Reset();
            }
            else if (!_isDeleted && filteredChanges.Any())
            {
                if (nonBinaryChanges.Any())
                {
                    var updateStatement = DBQuery.Update(TableName);
                    foreach (var kvp in nonBinaryChanges)
                        updateStatement.AndSet(kvp.Key, ConvertValueToDbType(table, kvp.Key, kvp.Value.NewValue));

                    // Without a primary key the row is found by the old values of changed columns
                    // plus the current unchanged values, with IS NULL for nulls; e.g. Name changed
                    // from A to B with Qty 3 gives SET Name = B WHERE Name = A AND Qty = 3.
                    if (table == null || !table.PrimaryKeyColumns.Any())
                    {
                        foreach (var kvp in nonBinaryChanges)
                            updateStatement.WhereField(
                                kvp.Key,
                                kvp.Value.OldValue == null ? Compare.IsNull : Compare.Equals,
                                ConvertValueToDbType(table, kvp.Key, kvp.Value.OldValue));

                        foreach (var kvp in unchangedValues)
                            updateStatement.WhereField(
                                kvp.Key,
                                kvp.Value == null ? Compare.IsNull : Compare.Equals,
                                ConvertValueToDbType(table, kvp.Key, kvp.Value));
                    }
                    else
                    {
                        // With a primary key, only the key columns' current values are matched.
                        foreach (var primaryKey in table.PrimaryKeyColumns)
                            updateStatement.WhereField(
                                primaryKey.ColumnName,
                                this[primaryKey.ColumnName] == null ? Compare.IsNull : Compare.Equals,
                                ConvertValueToDbType(table, primaryKey.ColumnName, this[primaryKey.ColumnName]));
                    }

                    retVal = entityConnection.Execute(updateStatement) > 0;
                }

                if (table != null && changesBinary.Any())
                {
                    var primaryKey = table.PrimaryKeyColumns.First().ColumnName;

                    foreach (var change in changesBinary)
                    {
                        UpdateBlob(entityConnection, binaryConnection, primaryKey, change.Key,
                                   (EntityBinaryHolder)change.Value.NewValue);
                    }
                }
                else
                {
                    if (changesBinary.Any())
                        throw new NotImplementedException("Cannot update binary values when the table schema is not available.");
                }

                Reset();
            }
            else if (_isDeleted)
            {
                var deleteStatement = DBQuery.DeleteFrom(TableName);

                if (table == null || !table.PrimaryKeyColumns.Any())
                {
                    foreach (var kvp in nonBinaryChanges)
                        deleteStatement.WhereField(
                            kvp.Key,
                            kvp.Value.OldValue == null ? Compare.IsNull : Compare.Equals,
                            ConvertValueToDbType(table, kvp.Key, kvp.Value.OldValue));

                    foreach (var kvp in unchangedValues)
                        deleteStatement.WhereField(
                            kvp.Key,
                            kvp.Value == null ? Compare.IsNull : Compare.Equals,
                            ConvertValueToDbType(table, kvp.Key, kvp.Value));
                }
                else
                {
                    foreach (var primaryKey in table.PrimaryKeyColumns)
                        deleteStatement.WhereField(
                            primaryKey.ColumnName,
                            this[primaryKey.ColumnName] == null ? Compare.IsNull : Compare.Equals,
                            ConvertValueToDbType(table, primaryKey.ColumnName, this[primaryKey.ColumnName]));
                }

                retVal = entityConnection.Execute(deleteStatement) > 0;
            }

            // Replaced holders drop their temporary storage using the binary connection, falling
            // back to the entity connection.
            foreach (var holder in changesBinaryRevert)
            {
                ((EntityBinaryHolder)holder.Value.OldValue).ResetTempStorage(binaryConnection ?? entityConnection);
            }

            // Holders still on a live entity are pointed at the stored row (first key value,
            // table, column) so later reads come from the database.
            if (table != null)
            {
                foreach (var key in GetProperties())
                {
                    var v = GetValue(key);
                    if (v is EntityBinaryHolder && !_isDeleted)
                        ((EntityBinaryHolder)v).ResetTempStorage(binaryConnection ?? entityConnection,
                                                                 this[
                                                                     table.PrimaryKeyColumns[0]
                                                                     .ColumnName],
                                                                 TableName, key);
                }
            }

            return retVal;
        }

        /// <summary>
        /// When the schema-aware connection also reads binaries, the blob is copied inside the
        /// database by setting the column from a subselect on the holder's table, row and column,
        /// so no data passes through memory. Otherwise the holder's stream is read from the binary
        /// connection, rewound to the start and written with WriteBlob.
        /// </summary>
        private void UpdateBlob(IEntityConnection entityConnection, IEntityConnection binaryReaderConnection, string primaryKey, string column, EntityBinaryHolder binaryHolder)
        {
            if (entityConnection.UseSchema && ReferenceEquals(entityConnection, binaryReaderConnection))
            {
                var updateStatement = DBQuery.Update(TableName);
                updateStatement.AndSet(
                    DBField.Field(column),
                    DBQuery.Select(DBField.Field(binaryHolder.TableName, binaryHolder.ColumnName))
                    .From(binaryHolder.TableName)
                    .Where(DBField.Field(binaryHolder.TableName, binaryHolder.PrimaryKeyColumn), Compare.Equals,
                           DBParam.ParamWithValue(binaryHolder.Id)));
                updateStatement
                    .Where(DBField.Field(TableName, primaryKey), Compare.Equals, DBParam.ParamWithValue(this[primaryKey]));

                entityConnection.Execute(updateStatement);
            }
            else
            {
                using (var binaryStream = binaryHolder.GetBinaryStream(binaryReaderConnection))
                {
                    binaryStream.Seek(0, SeekOrigin.Begin);
                    entityConnection.WriteBlob(TableName, column, primaryKey, this[primaryKey], binaryStream);
                }
            }
        }

        /// <summary>
        /// With column schema the value is converted to the column's CLR type and sent as a
        /// parameter of the column's DbType. Converting DateTimeOffset to DateTime keeps the clock
        /// time and drops the offset; string-to-Guid throws on malformed text. Without schema the
        /// value is passed untyped.
        /// </summary>
        private DBClause ConvertValueToDbType(Synchronization.SyncSchemaTable table, string columnName, object value)
        {
            object v = value;

            if (table != null)
            {
                var column = table[columnName];
                if (column != null)
                {
                    if (column.ClrType == typeof(DateTimeOffset) && v is DateTime)
                        v = new DateTimeOffset((DateTime)v);
                    else if (column.ClrType == typeof(DateTime) && v is DateTimeOffset)
                        v = ((DateTimeOffset)v).DateTime;
                    else if (column.ClrType == typeof(Guid) && v is string)
                        v = Guid.Parse((string)v);

                    return DBParam.ParamWithValue(column.DbType, v);
                }
            }

            return DBParam.ParamWithValue(v);
        }

        /// <summary>
        /// May return null; callers check before use.
        /// </summary>
        private Synchronization.SyncSchema GetSchema()
        {
            return Bootstrapper.Container.Resolve<ISchemaService>().GetSchema();

        }

        private Synchronization.SyncSchemaTable GetTableSchema()
        {
            var schema = GetSchema();

            if (schema == null)
                return null;

            return schema.GetTable(TableName);
        }

        /// <summary>
        /// Saves the flags and turns scripts off until EndInitialize. Calls must not nest: a second
        /// call would save the already-disabled script flag, and EndInitialize would then restore
        /// false.
        /// </summary>
        public override void BeginInitialize()
        {
            _disableEvents = DisableEvents;
            _useScriptEngine = UseScriptEngine;
            _initializing = true;
            UseScriptEngine = false;
        }

        /// <summary>
        /// Values set during initialization leave no change record, and IsNew is left as it was.
        /// </summary>
        public override void EndInitialize()
        {
            UseScriptEngine = _useScriptEngine;
            DisableEvents = _disableEvents;
            _initializing = false;
        }

        /// <summary>
        /// Replaces placeholders such as "{Name}" or "{Date:yyyy-MM-dd}" with values read through
        /// the indexer, so "$" script names also work. A format is applied only to IFormattable
        /// values, with the current culture; nulls become empty text. A blank format falls back to
        /// the base ToString.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (string.IsNullOrWhiteSpace(format))
                return base.ToString();

            var regex = new Regex(@"\{(.+?)\}");
            return regex.Replace(format, m =>
                {
                    var name = m.Groups[1].Value;
                    var formatValue = m.Groups[1].Value.IndexOf(':') > -1 ? name.Split(':')[1] : "";
                    
                    var value = this[name.Split(':')[0]];
                    if (value is IFormattable && !string.IsNullOrWhiteSpace(formatValue))
                        return ((IFormattable)value).ToString(formatValue, null);

                    if (value != null)
                        return value.ToString();

                    return "";
                });
        }

        /// <summary>
        /// Produces "TableName Id", e.g. "Orders 42", or only the table name when no "Id" key
        /// exists.
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(this.TableName))
                return base.ToString();

            if (this._values.TryGetValue("Id", out var identifier))
                return this.TableName + ' ' + (identifier == null ? string.Empty : identifier);

            return this.TableName;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Entity);
        }

        /// <summary>
        /// With DisableIdentity only the same instance is equal. Otherwise the Ids and table names
        /// must match, so two entities without Id but with the same table name compare equal;
        /// without Id and table name only the same instance does.
        /// </summary>
        public bool Equals(Entity p)
        {
            if (DisableIdentity)
            {
                return object.ReferenceEquals(this, p);
            }

            // If parameter is null, return false.
            if (ReferenceEquals(p, null))
                return false;

            var a= this["Id"];
            var b = p["Id"];
            
            if ((a == null && b != null) || (a != null && b == null))
                return false;

            if (a == null && b == null && this.TableName == null && p.TableName == null)
                return ReferenceEquals(this, p);
            
            return (((a != null && a.Equals(b)) || (a == null && b == null)) && this.TableName == p.TableName);
        }

        /// <summary>
        /// Built from the table name and Id text, so changing the Id of an entity held in a
        /// hash-based collection changes its bucket.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return (TableName + this["Id"]).GetHashCode();
            }
        }

        /// <summary>
        /// Handles a null left operand, which Equals cannot; a null right operand gives false.
        /// </summary>
        public static bool operator ==(Entity a, Entity b)
        {
            if (ReferenceEquals(a, null))
                return ReferenceEquals(b, null);

            return a.Equals(b);
        }

        public static bool operator !=(Entity a, Entity b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Routed through the indexer, so dynamic access gets the same "$" script and binary
        /// handling.
        /// </summary>
        public void SetDynamicValue(string name, object value)
        {
            this[name] = value;
        }

        public object GetDynamicValue(string name)
        {
            return this[name];
        }

        /// <summary>
        /// Values are copied by reference, so holders and collections are shared with the original.
        /// Every value is recorded as a change with a null old value, so saving a new clone inserts
        /// all columns. AutoSave, DisableEvents and DisableIdentity are not copied, and no change
        /// events are raised.
        /// </summary>
        public Entity Clone(bool isNew = true)
        {
            var clone = new Entity(TableName);

            lock (_syncRoot)
            {
                foreach (var kvp in this._values)
                {
                    if (!clone._values.ContainsKey(kvp.Key))
                        clone._values.Add(kvp.Key, kvp.Value);
                    else
                        clone._values[kvp.Key] = kvp.Value;

                    if (!clone._changedColumns.ContainsKey(kvp.Key))
                        clone._changedColumns.Add(kvp.Key, new EntityPropertyChange(null, kvp.Value));
                    else
                        clone._changedColumns[kvp.Key] = new EntityPropertyChange(null, kvp.Value);
                }
            }
            clone._hasChanges = true;
            clone._isNew = isNew;
            return clone;
        }

        /// <summary>
        /// Also forgets the pending change so a removed column is not written on the next Save.
        /// </summary>
        public override void RemoveValue(string columnName)
        {
            lock (_syncRoot)
            {
                base.RemoveValue(columnName);
                if (_changedColumns.ContainsKey(columnName))
                    _changedColumns.Remove(columnName);
            }
        }

        /// <summary>
        /// Copies the raw stored values, so binary holders are copied as holders rather than
        /// streams, then turns events on in the copy.
        /// </summary>
        public ClrObject ToClrObject()
        {
            var clone = new ClrObject(true);

            foreach (var kvp in this._values)
            {
                clone[kvp.Key] = kvp.Value;
            }

            clone.DisableEvents = false;
            return clone;
        }

        #endregion
    }
}
