/*
 * Reads, writes, measures and clears binary values with SQLite statements. A value lives either in
 * a key/value table of temporary blobs or in a column of an entity table found through the schema
 * service. Run uses the caller's connection as it is, and otherwise opens a factory connection for
 * that one call and disposes it afterwards. RunTemp runs the table creation before each
 * temporary-blob action. Entity methods look up the table's key column before touching a
 * connection, and keys and ids are always passed as ? parameters.
 */
using System;
using System.IO;
using System.Linq;
using Velvobex.Portable.Database;
using Velvobex.Portable.Services;

namespace Velvobex.Portable.Repositories
{
    /// <summary>
    /// Temporary blobs live in velvobex_BinaryHolderEx (Key, Value), which is created on first use; entity blobs are
    /// read from their own column. A null connection uses one of the factory's.
    /// </summary>
    public class BlobRepository : IBlobRepository
    {
        private const string TempTable = EntityBinaryHolder.BinaryHolderTableName;
        private readonly IDatabaseFactory _databaseFactory;
        private readonly ISchemaService _schemaService;

        public BlobRepository(IDatabaseFactory databaseFactory, ISchemaService schemaService)
        {
            _databaseFactory = databaseFactory;
            _schemaService = schemaService;
        }

        private T Run<T>(IEntityConnection entityConnection, Func<IEntityConnection, T> action)
        {
            // A connection passed in is not disposed here. Only the one opened below is, and it is
            // disposed once the action returns.
            if (entityConnection != null) return action(entityConnection);
            using (var connection = _databaseFactory.GetConnection())
            {
                return action(connection);
            }
        }

        private T RunTemp<T>(IEntityConnection entityConnection, Func<IEntityConnection, T> action)
        {
            return Run(entityConnection, c =>
            {
                // Runs before every temporary-blob action, so each works on a fresh database too.
                // Key is the primary key, which is what lets INSERT OR REPLACE overwrite an
                // existing key's row.
                c.Execute("CREATE TABLE IF NOT EXISTS [" + TempTable + "] ([Key] TEXT PRIMARY KEY, [Value] BLOB)");
                return action(c);
            });
        }

        private string PrimaryKey(string tableName)
        {
            // Uses the first primary key column only. First() throws when the table has no primary
            // key column.
            return _schemaService.GetSchema().GetTable(tableName).PrimaryKeyColumns.First().ColumnName;
        }

        private static long Length(IEntityConnection c, string table, string column, string primaryKey, object id)
        {
            // length() gives a blob's byte count. When ExecuteScalar returns null, the length is
            // 0.
            return Convert.ToInt64(c.ExecuteScalar("SELECT length([" + column + "]) FROM [" + table + "] WHERE [" + primaryKey + "] = ?", id) ?? 0L);
        }

        private static Stream Read(IEntityConnection c, string table, string column, string primaryKey, object id)
        {
            // The SELECT 1 check finds nothing for a missing row or a NULL column, and in that
            // case null is returned without calling ReadBlob.
            return c.ExecuteScalar("SELECT 1 FROM [" + table + "] WHERE [" + primaryKey + "] = ? AND [" + column + "] IS NOT NULL", id) == null
                ? null
                : c.ReadBlob(table, column, primaryKey, id);
        }

        public byte[] GetTemporaryBlob(IEntityConnection entityConnection, string key)
        {
            // The as cast gives null when no value comes back or when the value is not a byte
            // array.
            return RunTemp(entityConnection, c => c.ExecuteScalar("SELECT [Value] FROM [" + TempTable + "] WHERE [Key] = ?", key) as byte[]);
        }

        public Stream GetTemporaryBlobStream(IEntityConnection entityConnection, string key)
        {
            return RunTemp(entityConnection, c => Read(c, TempTable, "Value", "Key", key));
        }

        public void SetTemporaryBlob(IEntityConnection entityConnection, string key, byte[] value)
        {
            // Writing an existing key replaces its row, so the second call's value is the one
            // kept.
            RunTemp(entityConnection, c => c.Execute("INSERT OR REPLACE INTO [" + TempTable + "] ([Key], [Value]) VALUES (?, ?)", key, value));
        }

        public void SetTemporaryBlob(IEntityConnection entityConnection, string key, Stream value)
        {
            RunTemp(entityConnection, c =>
            {
                // The row is first written with a NULL value, and then WriteBlob is given the
                // stream for that row. With a null stream, the key is kept with a NULL value.
                c.Execute("INSERT OR REPLACE INTO [" + TempTable + "] ([Key], [Value]) VALUES (?, NULL)", key);
                if (value != null) c.WriteBlob(TempTable, "Value", "Key", key, value);
                // RunTemp needs a result, so a dummy 0 is returned.
                return 0;
            });
        }

        public byte[] GetEntityBlob(IEntityConnection entityConnection, object id, string tableName, string columnName)
        {
            // The key column is looked up before Run, so a schema error is raised before any
            // connection is opened.
            var primaryKey = PrimaryKey(tableName);
            return Run(entityConnection, c => c.ExecuteScalar("SELECT [" + columnName + "] FROM [" + tableName + "] WHERE [" + primaryKey + "] = ?", id) as byte[]);
        }

        public Stream GetEntityBlobStream(IEntityConnection entityConnection, object id, string tableName, string columnName)
        {
            var primaryKey = PrimaryKey(tableName);
            return Run(entityConnection, c => Read(c, tableName, columnName, primaryKey, id));
        }

        public long GetTemporaryBlobLength(IEntityConnection entityConnection, string key)
        {
            return RunTemp(entityConnection, c => Length(c, TempTable, "Value", "Key", key));
        }

        public long GetEntityBlobLength(IEntityConnection entityConnection, object id, string tableName, string columnName)
        {
            var primaryKey = PrimaryKey(tableName);
            return Run(entityConnection, c => Length(c, tableName, columnName, primaryKey, id));
        }

        public byte[] GetBlob(IEntityConnection entityConnection, string key)
        {
            // Reads only the temporary table, never an entity column.
            return GetTemporaryBlob(entityConnection, key);
        }

        public void ClearTemporaryBlob(IEntityConnection entityConnection, string key)
        {
            // Deleting a key that is absent changes nothing.
            RunTemp(entityConnection, c => c.Execute("DELETE FROM [" + TempTable + "] WHERE [Key] = ?", key));
        }
    }
}
