// The stand-in for the app's backend: its in-memory store of versioned rows, seeded from seed.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Velvobex.Portable.Serialization;
using Velvobex.Portable.Synchronization;

namespace Velvobex.Server
{
    public class Row
    {
        public Dictionary<string, object> Values = new Dictionary<string, object>();
        public long Inserted;
        public long Updated;
    }

    public class Tombstone
    {
        public Dictionary<string, object> Key;
        public long Deleted;
    }

    public class Table
    {
        public SyncSchemaTable Schema;
        public Dictionary<string, Row> Rows = new Dictionary<string, Row>();
        public List<Tombstone> Tombstones = new List<Tombstone>();

        public long MaxInserted => Rows.Values.Select(r => r.Inserted).DefaultIfEmpty().Max();
        public long MaxUpdated => Rows.Values.Select(r => r.Updated).DefaultIfEmpty().Max();
        public long MaxDeleted => Tombstones.Select(t => t.Deleted).DefaultIfEmpty().Max();

        public string KeyOf(IDictionary<string, object> values)
        {
            return string.Join("|", Schema.Columns.Where(c => c.PrimaryKeyOrdinal != null).OrderBy(c => c.PrimaryKeyOrdinal)
                .Select(c => Convert.ToString(Store.Cast(c.DataType, values.TryGetValue(c.ColumnName, out var v) ? v : null), CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// Every write takes the next number of one version counter, so per-table high-water marks only grow.
    /// </summary>
    public class Store
    {
        private long _version;
        public readonly Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        public JsonElement Seed;
        public Guid CustomerId;

        /// <summary>
        /// Billing answers unpaid; only a test's own call sets this.
        /// </summary>
        public bool Paid { get; set; }

        public static Store Load(string path)
        {
            var store = new Store();
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            store.Seed = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
            store.CustomerId = Guid.Parse(store.Seed.GetProperty("Customer").GetProperty("CustomerId").GetString());
            foreach (var t in store.Seed.GetProperty("Tables").EnumerateArray())
            {
                var name = t.GetProperty("Name").GetString();
                var schema = new SyncSchemaTable
                {
                    TableId = Guid.NewGuid(),
                    TableName = name,
                    Name = name,
                    IsCustomerTable = t.TryGetProperty("Customer", out var c) && c.GetBoolean(),
                    SyncDirection = Enum.Parse<SyncDirection>(t.GetProperty("Direction").GetString())
                };
                var ordinal = 0;
                foreach (var spec in t.GetProperty("Columns").EnumerateArray().Select(s => s.GetString().Split(' ')))
                {
                    var type = spec[1].Split('(');
                    var pk = spec.Contains("pk");
                    schema.Columns.Add(new SyncSchemaColumn
                    {
                        TableName = name,
                        ColumnName = spec[0],
                        DataType = type[0],
                        InternalDataType = spec.Length > 2 && !pk ? spec[2] : null,
                        MaxLength = type.Length > 1 ? int.Parse(type[1].TrimEnd(')')) : (int?)null,
                        PrimaryKeyOrdinal = pk ? ++ordinal : (int?)null,
                        IsNullable = !pk
                    });
                }
                var table = new Table { Schema = schema };
                store.Tables[name] = table;
                if (t.TryGetProperty("Rows", out var rows))
                {
                    foreach (var r in rows.EnumerateArray())
                    {
                        var values = r.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ValueKind == JsonValueKind.String && p.Value.GetString().StartsWith("@")
                            ? File.ReadAllText(Path.Combine(dir, p.Value.GetString().Substring(1))) : (object)p.Value);
                        store.Upsert(name, values);
                    }
                }
            }
            return store;
        }

        public Table Get(string name) => name != null && Tables.TryGetValue(name, out var t) ? t : null;

        /// <summary>
        /// Inserts a row or merges the given columns into the existing one; returns the stored row.
        /// </summary>
        public Row Upsert(string tableName, IDictionary<string, object> values)
        {
            lock (this)
            {
                var table = Tables[tableName];
                var key = table.KeyOf(values);
                var version = ++_version;
                if (!table.Rows.TryGetValue(key, out var row))
                {
                    row = new Row { Inserted = version };
                    foreach (var column in table.Schema.Columns)
                        row.Values[column.ColumnName] = null;
                    table.Rows[key] = row;
                    table.Tombstones.RemoveAll(t => table.KeyOf(t.Key) == key);
                }
                row.Updated = version;
                foreach (var column in table.Schema.Columns.Where(c => values.ContainsKey(c.ColumnName)))
                    row.Values[column.ColumnName] = Cast(column.DataType, values[column.ColumnName]);
                if (row.Values.ContainsKey("__UpdateTimestamp"))
                    row.Values["__UpdateTimestamp"] = version;
                return row;
            }
        }

        public void Delete(string tableName, IDictionary<string, object> values)
        {
            lock (this)
            {
                var table = Tables[tableName];
                var key = table.KeyOf(values);
                if (table.Rows.Remove(key, out var row))
                {
                    var keyValues = table.Schema.Columns.Where(c => c.PrimaryKeyOrdinal != null).ToDictionary(c => c.ColumnName, c => row.Values[c.ColumnName]);
                    table.Tombstones.Add(new Tombstone { Key = keyValues, Deleted = ++_version });
                }
            }
        }

        public IEnumerable<Row> Find(string tableName, Func<Row, bool> predicate)
        {
            lock (this)
                return Tables[tableName].Rows.Values.Where(predicate).ToList();
        }

        public Row FindOne(string tableName, string column, object value)
        {
            return Find(tableName, r => Equals(r.Values[column], value) || (value is string s && string.Equals(r.Values[column] as string, s, StringComparison.OrdinalIgnoreCase))).FirstOrDefault();
        }

        /// <summary>
        /// Values from the seed (JSON), from the wire (typed or text) and from the app's SQLite (text, numbers) to the column's type.
        /// </summary>
        public static object Cast(string dataType, object value)
        {
            if (value is JsonElement json)
                value = json.ValueKind == JsonValueKind.Null ? null : json.ValueKind == JsonValueKind.String ? json.GetString() : (object)json.GetRawText();
            if (value is IBoisHoldValue holder)
                value = holder.GetValue();
            if (value is Stream stream)
            {
                var ms = new MemoryStream();
                stream.CopyTo(ms);
                value = ms.ToArray();
            }
            if (value == null || (value is string blank && blank.Length == 0 && dataType != "nvarchar" && dataType != "ntext" && dataType != "char"))
                return null;
            var text = value as string;
            var inv = CultureInfo.InvariantCulture;
            switch (dataType)
            {
                case "uniqueidentifier":
                    return value is Guid ? value : value is byte[] b ? new Guid(b) : Guid.Parse(text ?? value.ToString());
                case "int":
                    return Convert.ToInt32(value, inv);
                case "bigint":
                case "timestamp":
                    return Convert.ToInt64(value, inv);
                case "bit":
                    return text == null ? Convert.ToBoolean(value, inv) : text == "1" || bool.TryParse(text, out var flag) && flag;
                case "decimal":
                    return Convert.ToDecimal(value, inv);
                case "datetime":
                    return value is DateTimeOffset dto ? dto.UtcDateTime : text != null ? DateTime.Parse(text, inv, DateTimeStyles.RoundtripKind) : Convert.ToDateTime(value, inv);
                case "datetimeoffset":
                    return value is DateTime dt ? new DateTimeOffset(dt) : text != null ? DateTimeOffset.Parse(text, inv) : value;
                case "image":
                case "varbinary":
                case "binary":
                    return text != null ? Convert.FromBase64String(text) : value;
                default:
                    return Convert.ToString(value, inv);
            }
        }
    }
}
