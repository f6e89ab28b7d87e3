/*
 * Declares a disposable database connection whose query members come in parallel overloads: a raw
 * SQL string with params arguments, a DBCommand, or a DBQuery. Each overload returns a row count,
 * a scalar, an Entity or an EntityCollection. Beside these sit transaction calls and helpers that
 * pass the connection itself into a delegate. Further members cover stored procedures, blob
 * streams, table metadata, per-table sync anchors and whole-database deletion. The interface
 * itself enforces no call order, so pairing BeginTransaction with Commit or Rollback is left to
 * callers and implementations.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Velvobex.Portable.Query;

namespace Velvobex.Portable.Database
{
    public interface IEntityConnection : IDisposable
    {
        bool UseSchema { get; }

        #region Transactions & Connections

        void BeginTransaction();

        void BeginExclusiveTransaction();

        void Reset();

        void ResetColumnCache();

        void ResetPool();

        void Commit();

        void Rollback();

        /// <summary>
        /// The delegate receives this same connection, so work inside it can call any other member
        /// of the interface.
        /// </summary>
        void ExecuteInTransaction(Action<IEntityConnection> execute);

        void ExecuteInExclusiveTransaction(Action<IEntityConnection> execute);

        #endregion Transactions & Connections

        #region Execute

        /// <summary>
        /// The params array lets callers list SQL arguments inline after the text, and the result
        /// comes back as an int.
        /// </summary>
        int Execute(string sql, params object[] args);

        int Execute(DBCommand command);

        int ExecuteWithoutWaitAndRetry(DBCommand command);

        /// <summary>
        /// The timeout is a nullable int, so a caller can pass null instead of a value.
        /// </summary>
        int Execute(DBCommand command, int? timeout);

        int Execute(DBQuery query);

        /// <summary>
        /// ExecuteScalarInt returns int directly, which spares callers the cast needed on the
        /// object that ExecuteScalar returns.
        /// </summary>
        int ExecuteScalarInt(string sql, params object[] args);

        int ExecuteScalarInt(DBCommand command);

        int ExecuteScalarInt(DBQuery query);

        #endregion Execute

        #region Execute Scalar

        object ExecuteScalar(string sql, params object[] args);

        object ExecuteScalar(DBCommand command);

        object ExecuteScalar(DBQuery query);

        /// <summary>
        /// T has no constraint here, unlike the entity overloads, so value types can be requested
        /// as well as classes.
        /// </summary>
        T ExecuteScalar<T>(string sql, params object[] args);

        T ExecuteScalar<T>(DBCommand command);

        T ExecuteScalar<T>(DBQuery query);

        #endregion Execute Scalar

        #region Execute Entity

        Entity ExecuteEntity(DBCommand command, int? timeout);

        Entity ExecuteEntity(DBCommand command);

        Entity ExecuteEntity(DBQuery query);

        Entity ExecuteEntity(string sql, params object[] args);

        #endregion Execute Entity

        #region Execute Entities

        EntityCollection ExecuteEntities(string sql, params object[] args);

        EntityCollection ExecuteEntities(DBCommand command);

        EntityCollection ExecuteEntities(DBQuery query);

        EntityCollection<T> ExecuteEntities<T>(string sql, params object[] args) where T : class;

        EntityCollection<T> ExecuteEntities<T>(DBCommand command) where T : class;

        EntityCollection<T> ExecuteEntities<T>(DBQuery query) where T : class;

        /// <summary>
        /// These paged overloads take a defaultSort string alongside the request and return a
        /// non-generic EntityDataSourceResult, even though T is supplied.
        /// </summary>
        EntityDataSourceResult ExecuteEntities<T>(DBQuery query, string defaultSort, EntityDataSourceRequest request) where T : class;

        EntityDataSourceResult ExecuteEntities<T>(DBCommand command, string defaultSort, EntityDataSourceRequest request) where T : class;

        T ExecuteEntity<T>(DBCommand command) where T : class;

        T ExecuteEntity<T>(DBQuery query) where T : class;

        T ExecuteEntity<T>(string sql, params object[] args) where T : class;

        /// <summary>
        /// In this interface, async forms exist only for the generic collection overloads.
        /// </summary>
        Task<EntityCollection<T>> ExecuteEntitiesAsync<T>(string sql, params object[] args) where T : class;

        Task<EntityCollection<T>> ExecuteEntitiesAsync<T>(DBCommand command) where T : class;

        Task<EntityCollection<T>> ExecuteEntitiesAsync<T>(DBQuery query) where T : class;


        #endregion Execute Entities

        #region Sprocs

        SprocResult<object> ExecuteSproc(string sproc, params object[] args);

        SprocResult<T> ExecuteSproc<T>(string sproc, params object[] args);

        #endregion Sprocs

        #region Blobs

        /// <summary>
        /// A single cell is addressed by table, column, key column name and key value, and data
        /// moves as a Stream in both directions.
        /// </summary>
        void WriteBlob(string table, string column, string primaryKey, object primaryKeyValue, Stream stream);

        Stream ReadBlob(string table, string column, string primaryKey, object primaryKeyValue);

        #endregion Blobs

        #region Utilities

        string[] GetColumnsForTable(string tableName);

        bool TableExists(string dataTable);

        #endregion Utilities

        #region Sync

        /// <summary>
        /// Each table name carries three long anchors, for insert, update and delete, and each
        /// anchor has a getter and a setter.
        /// </summary>
        long GetInsertAnchorValue(string tableName);

        void SetInsertAnchorValue(string tableName, long version);

        long GetUpdateAnchorValue(string tableName);

        void SetUpdateAnchorValue(string tableName, long version);

        long GetDeleteAnchorValue(string tableName);

        void SetDeleteAnchorValue(string tableName, long version);

        /// <summary>
        /// The getters may return null; the setters take only the table name, so the timestamp
        /// itself is not supplied by the caller.
        /// </summary>
        DateTimeOffset? GetLastSyncBeginValue(string tableName);

        void SetBeginSyncValue(string tableName);

        DateTimeOffset? GetLastSyncEndValue(string tableName);

        void SetEndSyncValue(string tableName);

        #endregion Sync

        bool IsSqlServer { get; }

        /// <summary>
        /// The callback is optional and defaults to null.
        /// </summary>
        Task DeleteDatabase(Action callback = null);

        Task ClearDatabase();

        bool CheckDatabase();

        bool PreventDispose { get; set; }

        string DatabaseFolder { get; }
    }
}
