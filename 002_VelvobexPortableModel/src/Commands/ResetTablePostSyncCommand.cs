/*
 * Post-sync command that resets the local copies of a comma-separated list of tables and then
 * starts synchronizing them. Every named table is first marked Reset in velvobex_TableState. If
 * the table's Raw table exists and holds no local unsynced changes, its rows are deleted and its
 * insert, update and delete anchors are zeroed. Tables with pending changes are left intact,
 * synchronized on their own, and reported by throwing SyncEngineException.
 */
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Velvobex.Portable.Database;
using Velvobex.Portable.Query;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;

namespace Velvobex.Portable.Model.Commands
{
    public class ResetTablePostSyncCommand : IPostSyncCommand
    {
        private ILifetimeScope lifetimeScope;

        public ResetTablePostSyncCommand(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        public void Execute(string data)
        {
            if (string.IsNullOrWhiteSpace(data))
                return;

            var deviceService = lifetimeScope.Resolve<IDeviceService>();
            var deviceInfo = deviceService.GetDeviceInfo();

            // Clients of type SyncDevice ignore this command entirely.
            if (deviceInfo.ClientType == SyncDeviceType.SyncDevice)
                return;

            var syncEngine = lifetimeScope.Resolve<ISyncEngine>();

            // Names are trimmed, so "Orders, Items" yields Orders and Items.
            var tables = data.Split(',').Select(t => t.Trim()).ToArray();
            var tableResetsToBeDeferred = new List<string>();
            foreach (var table in tables)
            {
                using (var connection = lifetimeScope.Resolve<IDatabaseFactory>().GetConnection())
                {
                    connection.Execute(DBQuery.Update("velvobex_TableState")
                        .Set("State", DBParam.ParamWithValue(SyncState.Reset))
                        .WhereFieldEquals("TableName", DBParam.ParamWithValue(table)));

                    // A table without a Raw table only gets its state set to Reset.
                    if (connection.TableExists(table + "Raw"))
                    {
                        var localDataChangesCount = syncEngine.GetLocalDataChangesCount(connection, table);
                        if (localDataChangesCount > 0)
                        {
                            tableResetsToBeDeferred.Add(table);
                        }
                        else
                        {
                            connection.Execute(DBQuery.DeleteFrom($"{table}Raw"));
                            connection.SetInsertAnchorValue(table, 0);
                            connection.SetUpdateAnchorValue(table, 0);
                            connection.SetDeleteAnchorValue(table, 0);
                        }
                    }
                }
            }

            if (tableResetsToBeDeferred.Count > 0)
            {
                syncEngine.BeginSynchronize(tableResetsToBeDeferred.ToArray());
                // When this throws, only the deferred tables were handed to BeginSynchronize; the
                // other tables in the list were already cleared and marked Reset, but are not
                // synchronized by this call.
                throw new SyncEngineException(
                    $"Cannot clear table(s) {string.Join(",", tableResetsToBeDeferred.ToArray())} because of unsynced changes. Forced table sync");
            }

            syncEngine.BeginSynchronize(tables);
        }
    }
}
