/*
 * Resolves sync processors and exporters for a schema table from an Autofac scope by registration
 * name, passing the table and column as named parameters. Server and client column processors come
 * from the same lookup, so both sides get the same list. Exporters are chosen from a supplied list
 * of exporter records.
 */
using Autofac;

using Velvobex.Portable.Models;

using System.Collections.Generic;
using System.Linq;

namespace Velvobex.Portable.Synchronization.Processors
{
    public static class SyncProcessorHelper
    {
        public static ISyncEntityProcessor GetServerEntityProcessorForTable(ILifetimeScope scope, SyncSchemaTable table)
        {
            // The name is table.Name followed by SyncEntityProcessor, so Orders gives
            // OrdersSyncEntityProcessor. The result is null when nothing is registered under that
            // name.
            return scope.ResolveOptionalNamed<ISyncEntityProcessor>(table.Name + "SyncEntityProcessor", new NamedParameter("table", table));
        }

        public static List<ISyncColumnProcessor> GetServerColumnProcessorsForTable(ILifetimeScope scope, SyncSchemaTable table)
        {
            return GetDefaultColumnProcessors(scope, table);
        }

        public static List<ISyncColumnProcessor> GetClientColumnProcessorsForTable(ILifetimeScope scope, SyncSchemaTable table)
        {
            return GetDefaultColumnProcessors(scope, table);
        }

        private static List<ISyncColumnProcessor> GetDefaultColumnProcessors(ILifetimeScope scope, SyncSchemaTable table)
        {
            var retValue = new List<ISyncColumnProcessor>();

            foreach (var columnItem in table.Columns)
            {
                // A column's InternalDataType is used as the registration name. Columns with a
                // blank type or an unregistered name get no processor, and the list follows column
                // order.
                if (!string.IsNullOrWhiteSpace(columnItem.InternalDataType))
                {
                    if (scope.IsRegisteredWithName<ISyncColumnProcessor>(columnItem.InternalDataType))
                    {
                        retValue.Add(scope.ResolveNamed<ISyncColumnProcessor>(columnItem.InternalDataType, new NamedParameter("table", table), new NamedParameter("column", columnItem)));
                    }
                }
            }

            return retValue;
        }

        public static List<ISyncColumnExporter> GetServerColumnExportersForTable(ILifetimeScope scope, SyncSchemaTable table, IList<ColumnExporter> columnExporters)
        {
            var retValue = new List<ISyncColumnExporter>();

            // A record matches when its TableName equals table.TableName and the table has a
            // column with the same name; both comparisons are case-sensitive.
            var matchedCe = columnExporters.Where(c => c.TableName == table.TableName && table.Columns.Any(ct => ct.ColumnName == c.ColumnName));

            foreach (var matched in matchedCe)
            {
                // ProviderType names the registration, and the four named parameters match the
                // BaseSyncColumnExporter constructor parameter names. A derived constructor such
                // as FileStorageSyncColumnExporter's uses the same names, and its remaining
                // parameters come from the scope.
                retValue.Add(scope.ResolveNamed<ISyncColumnExporter>(matched.ProviderType, new NamedParameter("columnExporterId", matched.ColumnExporterId),
                                                                                           new NamedParameter("tableName", matched.TableName),
                                                                                           new NamedParameter("columnName", matched.ColumnName),
                                                                                           new NamedParameter("configuration", matched.ProviderConfiguration)));
            }

            return retValue;
        }
    }
}
