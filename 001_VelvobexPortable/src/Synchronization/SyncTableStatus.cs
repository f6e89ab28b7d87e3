/*
 * Per-table state returned by GetTableState: version, change tracking value and whether the table
 * can be synced.
 */
namespace Velvobex.Portable.Synchronization
{
    public class SyncTableStatus
    {
        public string TableName { get; set; }
        public long Version { get; set; }
        public long ChangeTracking { get; set; }
        public bool Syncable { get; set; }
    }
}
