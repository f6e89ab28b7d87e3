// TEMPORARY, the stand-in for the app's backend only: placeholders for 001 types that other issues are writing
// (BoisSerializer: issue 4; EntityStub, EntityCollection, Sync* classes: issues 3/5). Delete each as its real
// type compiles in 001 (the build then fails on CS0436 until it is deleted). The placeholder serializer is JSON, not Bois.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Velvobex.Portable.Serialization
{
    public class BoisSerializer
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };
        public BoisSerializer(string version) { }
        public void Serialize(object value, Stream stream) => JsonSerializer.Serialize(stream, value, value?.GetType() ?? typeof(object), Options);
        public T Deserialize<T>(Stream stream) => JsonSerializer.Deserialize<T>(stream, Options);
    }
}

namespace Velvobex.Portable.Database
{
    public class EntityStub
    {
        public EntityStub() : this(null) { }
        public EntityStub(string tableName) { TableName = tableName; }
        public string TableName { get; set; }
        public Dictionary<string, object> _values = new Dictionary<string, object>();
        public object this[string name] { get => _values.TryGetValue(name, out var v) ? v : null; set => _values[name] = value; }
        public IEnumerable<string> GetProperties() => _values.Keys;
    }

    public class EntityCollection<T> : ObservableCollection<T> where T : class { }
}

namespace Velvobex.Portable.Synchronization
{
    using Velvobex.Portable.Database;

    public class SyncData { public SyncInfo Info { get; set; } public SyncTableData Table { get; set; } }
    public class SyncTempData : SyncData { public SyncFilter Filters { get; set; } }
    public class SyncFilter
    {
        public string ColumnName { get; set; }
        public SyncFilterOperator Operator { get; set; }
        public string Value { get; set; }
        public List<SyncFilter> Filters { get; set; } = new List<SyncFilter>();
        public SyncFilterGroupOperator GroupOperator { get; set; }
    }
    public class SyncTableData { public string TableName { get; set; } public long InsertVersion { get; set; } public long UpdateVersion { get; set; } public long DeleteVersion { get; set; } }
    public class SyncResponse
    {
        public string Table { get; set; }
        public long InsertVersion { get; set; }
        public long UpdateVersion { get; set; }
        public long DeleteVersion { get; set; }
        public SyncData Data { get; set; }
        public Guid Identifier { get; set; }
        public int TotalBatches { get; set; }
    }
    public class SyncBatch { public Guid Identifier { get; set; } public int BatchIndex { get; set; } public string TableName { get; set; } public EntityStub[] Entities { get; set; } public long Size { get; set; } }
    public class SyncResult { }
    public class SyncTableStatus { public string TableName { get; set; } public long Updated { get; set; } public long Inserted { get; set; } public long Deleted { get; set; } }
    public class SyncResetState { public string TableName { get; set; } public bool ResetUserData { get; set; } public bool ResetGroupData { get; set; } public long Timestamp { get; set; } public bool Skip { get; set; } }
    public class SyncSchema { public bool IsAuthorized { get; set; } public List<SyncSchemaTable> Tables { get; set; } = new List<SyncSchemaTable>(); }
    public class SyncSubscription { public Guid DeviceIdentifier { get; set; } public string PushToken { get; set; } public string[] Tables { get; set; } }
    public class SyncSchemaTable
    {
        public Guid? TableId { get; set; }
        public string TableName { get; set; }
        public string Name { get; set; }
        public bool IsCustomerTable { get; set; }
        public List<SyncSchemaColumn> Columns { get; set; } = new List<SyncSchemaColumn>();
        public SyncDirection SyncDirection { get; set; }
    }
    public class SyncSchemaColumn
    {
        public string TableName { get; set; }
        public string ColumnName { get; set; }
        public string DataType { get; set; }
        public int? MaxLength { get; set; }
        public int? PrimaryKeyOrdinal { get; set; }
        public bool IsNullable { get; set; }
    }
}
