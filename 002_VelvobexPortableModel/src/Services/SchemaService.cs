/*
 * Stores one SyncSchema under "DefaultSchema" in the velvobex_Schema table and answers whether a
 * table has a given column. SupportsColumn remembers each table.column answer in a dictionary
 * until ExpireCache clears it. A schema replaced with SetSchema is therefore not reflected in
 * those answers until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Velvobex.Portable.Database;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.Services;

namespace Velvobex.Portable.Model.Services
{
    public class SchemaService : SerializingService, ISchemaService
    {
        private readonly Dictionary<string, bool> _columnSupportCache = new Dictionary<string, bool>();
        private readonly object _syncObj = new object();

        public SchemaService(IDatabaseFactory databaseFactory)
            : base(databaseFactory)
        {
        }

        protected override string TableName
        {
            get { return "velvobex_Schema"; }
        }

        protected override string ColumnName
        {
            get { return "Schema"; }
        }

        public bool HasSchema()
        {
            return (GetValue<SyncSchema>(null, "DefaultSchema") != null);
        }

        public SyncSchema GetSchema()
        {
            return GetSchema(null);
        }

        public SyncSchema GetSchema(IEntityConnection connection)
        {
            return GetValue<SyncSchema>(connection, "DefaultSchema");
        }

        public void SetSchema(SyncSchema schema)
        {
            SetValue("DefaultSchema", schema);
        }

        public bool SupportsColumn(string tableName, string columnName)
        {
            // Example: "Orders" and "Total" give "Orders.Total"; this key is case-sensitive, while
            // the column match below ignores case.
            var key = tableName + "." + columnName;
            if (_columnSupportCache.ContainsKey(key))
            {
                return _columnSupportCache[key];
            }
            var schema = GetSchema(null, true);
            // A missing table counts as unsupported and is cached as false.
            var table = schema.GetTable(tableName);
            var supported = table != null && table.Columns.Any(c => c.ColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase));
            try
            {
                lock (_syncObj)
                {
                    // Checked again under the lock so that a value added by another caller in the
                    // meantime is not added twice.
                    if (!_columnSupportCache.ContainsKey(key))
                    {
                        _columnSupportCache.Add(key, supported);
                    }
                }
            }
            catch
            {
                // this is just a cache. if there is a threading issue. fall through.
            }
            return supported;
        }

        public void ExpireCache()
        {
            _columnSupportCache.Clear();
        }

        /// <summary>
        /// The full flag does not change the result; this reads the same stored schema.
        /// </summary>
        public SyncSchema GetSchema(IEntityConnection connection, bool full)
        {
            return GetSchema(connection);
        }
    }
}
