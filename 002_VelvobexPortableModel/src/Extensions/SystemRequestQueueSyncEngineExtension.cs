/*
 * Reorders, in place, the list of tables that a queued sync request will synchronize, so that
 * system tables run in a fixed dependency order. AddTableToSyncQueue moves a table either to the
 * front or to just before the earliest of the given tables already in the list.
 */
using System.Collections.Generic;
using System.Linq;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.Synchronization.Extensions;

namespace Velvobex.Portable.Model.Extensions
{
    public class SystemRequestQueueSyncEngineExtension : IRequestQueueSyncEngineExtension
    {
        public void ProcessQueuedRequest(SyncEngine syncEngine, SyncSchema schema, List<SyncSchemaTable> tablesToSync)
        {
            var commandTable = schema.GetTable("velvobex_Command");
            var alertTable = schema.GetTable("velvobex_Alert");
            var accountTable = schema.GetTable("velvobex_User");
            var accountRoleTable = schema.GetTable("velvobex_Role");
            var accountGroupTable = schema.GetTable("velvobex_UserGroup");
            var accountRoleUserTable = schema.GetTable("velvobex_UserRole");
            var accountGroupUserTable = schema.GetTable("velvobex_UserGroupUser");

            // Alerts are added whenever the schema has the table, even if the request did not ask
            // for it.
            if (alertTable != null)
            {
                AddTableToSyncQueue(tablesToSync, alertTable);
            }

            // Account, role and group tables are pulled in only when a role or group membership
            // table is already queued.
            if ((accountRoleUserTable != null && tablesToSync.Contains(accountRoleUserTable)) ||
                (accountGroupUserTable != null && tablesToSync.Contains(accountGroupUserTable)))
            {
                //Handles permissions associated with an account update
                if (accountRoleUserTable != null && tablesToSync.Contains(accountRoleUserTable))
                {
                    AddTableToSyncQueue(tablesToSync, accountRoleTable, accountRoleUserTable);
                }
                if (accountGroupUserTable != null && tablesToSync.Contains(accountGroupUserTable))
                {
                    AddTableToSyncQueue(tablesToSync, accountGroupTable, accountGroupUserTable);
                }

                // Example with Alert present and [X, UserRole] requested: after the alert step the
                // list is [Alert, X, UserRole]. Role then goes before UserRole, User goes before
                // Role, and Command goes first, giving [Command, Alert, X, User, Role, UserRole].
                AddTableToSyncQueue(tablesToSync, accountTable, accountRoleTable, accountGroupTable);
            }

            if (commandTable != null)
            {
                AddTableToSyncQueue(tablesToSync, commandTable);
            }
        }

        private void AddTableToSyncQueue(List<SyncSchemaTable> tablesToSync, SyncSchemaTable table,
            params SyncSchemaTable[] beforeTables)
        {
            // Removing the table first turns the call into a move instead of adding a duplicate.
            if (tablesToSync.Contains(table))
            {
                tablesToSync.Remove(table);
            }

            if (!tablesToSync.Contains(table))
            {
                if (beforeTables.Any())
                {
                    // Min over an empty sequence throws, so at least one of beforeTables must
                    // already be in the list; the callers here meet that because a membership
                    // table or a role or group table was queued just before.
                    tablesToSync.Insert(
                        beforeTables.Where(tablesToSync.Contains).Min(s => tablesToSync.IndexOf(s)),
                        table);
                }
                else
                {
                    tablesToSync.Insert(0, table);
                }
            }
        }
    }
}
