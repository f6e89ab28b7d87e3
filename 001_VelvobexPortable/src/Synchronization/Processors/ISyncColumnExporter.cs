/*
 * Declares a Guid-identified column exporter that exports one source entity for an instance id
 * through a connection.
 */
using Velvobex.Portable.Database;
using System;

namespace Velvobex.Portable.Synchronization.Processors
{
    public interface ISyncColumnExporter
    {
        Guid ColumnExporterId { get; }

        void ExportEntity(IEntityConnection connection, Guid instanceId, EntityStub sourceEntity);
    }
}
