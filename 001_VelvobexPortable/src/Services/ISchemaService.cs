/*
 * Declares access to a sync schema: presence check, fetch (optionally through a given connection,
 * full or not), replacement, reset, cache expiry and column-support queries.
 */
using Velvobex.Portable.Database;
using Velvobex.Portable.Synchronization;

namespace Velvobex.Portable.Services
{
    public interface ISchemaService
    {
        void Reset();

        bool HasSchema();

        SyncSchema GetSchema();

        SyncSchema GetSchema(IEntityConnection connection);

        SyncSchema GetSchema(IEntityConnection connection, bool full);


        void SetSchema(SyncSchema schema);

        bool SupportsColumn(string tableName, string columnName);

        void ExpireCache();
    }
}
