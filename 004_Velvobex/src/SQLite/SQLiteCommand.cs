using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Velvobex.Portable.Database;
using Velvobex.Portable.Synchronization;

namespace SQLite
{
    public class SQLiteCommand
    {
        private readonly SQLiteConnection _conn;
        private readonly List<object> _bindings = new List<object>();

        public string CommandText { get; set; }

        public SQLiteCommand(SQLiteConnection conn)
        {
            _conn = conn;
            CommandText = "";
        }

        public void Bind(object value)
        {
            _bindings.Add(value);
        }

        public int ExecuteNonQuery()
        {
            var stmt = Prepare();
            try
            {
                SQLite3.Result r;
                while ((r = SQLite3.Step(stmt)) == SQLite3.Result.Row)
                {
                }
                if (r != SQLite3.Result.Done)
                {
                    throw Error(r);
                }
                return SQLite3.Changes(_conn.Handle);
            }
            finally
            {
                SQLite3.Finalize(stmt);
            }
        }

        public T ExecuteScalar<T>()
        {
            var stmt = Prepare();
            try
            {
                var r = SQLite3.Step(stmt);
                if (r == SQLite3.Result.Row)
                {
                    var value = ReadColumn(stmt, 0);
                    return value == null ? default(T) : (T)ConvertTo(value, typeof(T));
                }
                if (r != SQLite3.Result.Done)
                {
                    throw Error(r);
                }
                return default(T);
            }
            finally
            {
                SQLite3.Finalize(stmt);
            }
        }

        public EntityResultSet<T> ExecuteEntities<T>(SyncSchema schema, bool flag) where T : class
        {
            var entities = new List<T>();
            var stmt = Prepare();
            try
            {
                var count = SQLite3.ColumnCount(stmt);
                var names = new string[count];
                var columns = new SyncSchemaColumn[count];
                var properties = new PropertyInfo[count];
                var isStub = typeof(EntityStub).IsAssignableFrom(typeof(T));
                var tableName = count > 0 ? SQLite3.ColumnTableName(stmt, 0) : null;
                for (int i = 0; i < count; i++)
                {
                    names[i] = SQLite3.ColumnName16(stmt, i);
                    var table = SQLite3.ColumnTableName(stmt, i);
                    if (schema != null && table != null)
                    {
                        columns[i] = schema.GetTable(table)?[SQLite3.ColumnOriginName(stmt, i) ?? names[i]];
                    }
                    if (!isStub)
                    {
                        properties[i] = typeof(T).GetProperty(names[i], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    }
                }
                var tableCtor = isStub ? typeof(T).GetConstructor(new[] { typeof(string) }) : null;

                SQLite3.Result r;
                while ((r = SQLite3.Step(stmt)) == SQLite3.Result.Row)
                {
                    var obj = tableCtor != null ? (T)tableCtor.Invoke(new object[] { tableName }) : Activator.CreateInstance<T>();
                    var stub = obj as EntityStub;
                    stub?.BeginInitialize();
                    for (int i = 0; i < count; i++)
                    {
                        var value = ReadColumn(stmt, i);
                        var marker = value as string;
                        var blobTable = stub != null && marker != null && marker.StartsWith(EntityBinaryHolder.BlobMarker) ? schema?.GetTable(tableName) : null;
                        // A blob the sync query selected as marker + length is read from its row when it is sent.
                        if (blobTable != null)
                            value = new EntityBinaryHolder(stub[blobTable.PrimaryKeyColumns.First().ColumnName], blobTable.TableName, names[i], long.Parse(marker.Substring(EntityBinaryHolder.BlobMarker.Length)));
                        if (stub != null)
                        {
                            stub[names[i]] = columns[i] != null ? columns[i].CastValue(value) : value;
                        }
                        else if (properties[i] != null && properties[i].CanWrite)
                        {
                            properties[i].SetValue(obj, value == null ? null : ConvertTo(value, properties[i].PropertyType));
                        }
                    }
                    if (stub != null)
                    {
                        stub.EndInitialize();
                        stub.Reset();
                    }
                    entities.Add(obj);
                }
                if (r != SQLite3.Result.Done)
                {
                    throw Error(r);
                }
                if (tableName != null && tableName.EndsWith("Raw"))
                {
                    tableName = tableName.Substring(0, tableName.Length - 3);
                }
                return new EntityResultSet<T> { TableName = tableName, Entities = entities };
            }
            finally
            {
                SQLite3.Finalize(stmt);
            }
        }

        private IntPtr Prepare()
        {
            IntPtr stmt;
            var r = SQLite3.Prepare2(_conn.Handle, CommandText, out stmt);
            if (r != SQLite3.Result.OK)
            {
                throw Error(r);
            }
            try
            {
                // Values beyond the statement's placeholders are ignored, as their bind codes are.
                for (int i = 0; i < _bindings.Count; i++)
                {
                    BindParameter(stmt, i + 1, _bindings[i]);
                }
            }
            catch
            {
                SQLite3.Finalize(stmt);
                throw;
            }
            return stmt;
        }

        private SQLiteException Error(SQLite3.Result r)
        {
            var msg = SQLite3.GetErrmsg(_conn.Handle);
            if (r == SQLite3.Result.Busy || (r == SQLite3.Result.Error && msg == "database is locked"))
            {
                return SQLiteException.New(SQLite3.Result.Busy, msg);
            }
            return SQLiteException.New(r, msg);
        }

        private static readonly IntPtr Transient = new IntPtr(-1);

        private static void BindParameter(IntPtr stmt, int index, object value)
        {
            if (value == null || value is DBNull)
                SQLite3.BindNull(stmt, index);
            else if (value is string)
                SQLite3.BindText(stmt, index, (string)value, ((string)value).Length * 2, Transient);
            else if (value is bool)
                SQLite3.BindInt64(stmt, index, (bool)value ? 1 : 0);
            else if (value is double || value is float || value is decimal)
                SQLite3.BindDouble(stmt, index, Convert.ToDouble(value, CultureInfo.InvariantCulture));
            else if (value is DateTime)
                SQLite3.BindInt64(stmt, index, ((DateTime)value).Ticks);
            else if (value is DateTimeOffset)
                BindParameter(stmt, index, ((DateTimeOffset)value).ToString("O"));
            else if (value is TimeSpan)
                SQLite3.BindInt64(stmt, index, ((TimeSpan)value).Ticks);
            else if (value is Guid)
                BindParameter(stmt, index, value.ToString());
            else if (value is byte[])
                SQLite3.BindBlob(stmt, index, (byte[])value, ((byte[])value).Length, Transient);
            else if (value is Stream)
            {
                using (var ms = new MemoryStream())
                {
                    ((Stream)value).CopyTo(ms);
                    BindParameter(stmt, index, ms.ToArray());
                }
            }
            else if (value is Enum || value is IConvertible)
                SQLite3.BindInt64(stmt, index, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            else
                BindParameter(stmt, index, value.ToString());
        }

        private static object ReadColumn(IntPtr stmt, int index)
        {
            switch (SQLite3.ColumnType(stmt, index))
            {
                case SQLite3.ColType.Integer:
                    return SQLite3.ColumnInt64(stmt, index);
                case SQLite3.ColType.Float:
                    return SQLite3.ColumnDouble(stmt, index);
                case SQLite3.ColType.Text:
                    return SQLite3.ColumnString(stmt, index);
                case SQLite3.ColType.Blob:
                    return SQLite3.ColumnByteArray(stmt, index);
                default:
                    return null;
            }
        }

        private static object ConvertTo(object value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsInstanceOfType(value))
                return value;
            if (type == typeof(string))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type == typeof(Guid))
                return Guid.Parse(value.ToString());
            if (type == typeof(DateTimeOffset))
                return DateTimeOffset.Parse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
            if (type == typeof(DateTime))
                return value is string ? DateTime.Parse((string)value, CultureInfo.InvariantCulture) : new DateTime(Convert.ToInt64(value));
            if (type == typeof(TimeSpan))
                return new TimeSpan(Convert.ToInt64(value));
            if (type == typeof(bool))
                return value is string ? bool.Parse((string)value) : Convert.ToInt64(value) != 0;
            if (type.IsEnum)
                return value is string ? Enum.Parse(type, (string)value) : Enum.ToObject(type, Convert.ToInt64(value));
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
