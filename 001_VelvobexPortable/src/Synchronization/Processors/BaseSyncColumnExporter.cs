/*
 * Base for column exporters: it stores the exporter id, table and column, and parses a
 * configuration string once at construction, leaving ExportEntity to subclasses.
 */
using Velvobex.Portable.Database;
using System;

namespace Velvobex.Portable.Synchronization.Processors
{
    public abstract class BaseSyncColumnExporter : ISyncColumnExporter
    {
        protected BaseSyncColumnExporter(Guid columnExporterId, string tableName, string columnName, string configuration)
        {
            ColumnExporterId = columnExporterId;
            TableName = tableName;
            ColumnName = columnName;

            // Configure runs inside this constructor, so an override executes before the derived
            // constructor body. Fields assigned in that body are still unset, while derived field
            // initializers have already run.
            OnConfigure(configuration);
        }

        public abstract void ExportEntity(IEntityConnection connection, Guid instanceId, EntityStub sourceEntity);

        public Guid ColumnExporterId { get; }
        public string TableName { get; }
        public string ColumnName { get; }

        protected void OnConfigure(string configuration)
        {
            Configure(configuration);
        }

        protected abstract void Configure(string configuration);
    }
}
