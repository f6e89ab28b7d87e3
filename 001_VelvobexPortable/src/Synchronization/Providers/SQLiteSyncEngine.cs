/*
 * Generates SQLite SQL for a change-tracking sync engine. Each synced table gets a data table
 * ("Raw"), a view over it named after the table, INSTEAD OF triggers on that view, and a "_CT" log
 * table keyed by the row's primary key. Writes through the view reach the data table, and the
 * triggers append an 'I', 'U' or 'D' log row. A sync pass flags pending log rows with SyncStarted
 * = 1, reads them joined to current data, then deletes the flagged rows. The V2 variants also
 * bound each step by a ROWID counter, so rows logged during a pass are left for the next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autofac;
using Velvobex.Portable.Database;

namespace Velvobex.Portable.Synchronization.Providers {
    /// <summary>
    /// SQLite flavour of SyncEngine: it only supplies SQL text and parameters, and the base class
    /// decides when each command runs.
    /// </summary>
    public class SQLiteSyncEngine : SyncEngine {
        public SQLiteSyncEngine(ILifetimeScope lifetimeScope) : base(lifetimeScope) { }

        #region Capabilities

        /// <summary>
        /// Reported as false, so this engine declares no support for database upgrades.
        /// </summary>
        public override bool SupportDatabaseUpgrade
        {
            get
            {
                return false;
            }
        }

        #endregion

        #region Auditing and Changed Data Commmands
        /// <summary>
        /// strftime('%s','now') yields the current Unix time in whole seconds; the same expression
        /// stamps the Timestamp column in every trigger below.
        /// </summary>
        protected override Query.DBCommand GetStartingSyncAnchorCommand()
        {
            return new Query.DBCommand("SELECT strftime('%s','now');");
        }

        /// <summary>
        /// V2 flagging: only log rows whose ROWID is at or below the counter are marked. Rows
        /// appended later keep SyncStarted null and are skipped by the V2 read and cleanup commands
        /// that use the same bound.
        /// </summary>
        protected override Query.DBCommand GetSetSyncStartedFlagCommandV2(string tableName, long syncCounter)
        {
            return new Query.DBCommand(string.Format("update [{0}_CT] set SyncStarted = 1 WHERE ROWID <= @p1", tableName), syncCounter);
        }

        /// <summary>
        /// V1 flagging marks every log row present at that moment. Later reads and deletes then
        /// target exactly this set through SyncStarted = 1.
        /// </summary>
        protected override Query.DBCommand GetSetSyncStartedFlagCommandV1(string tableName)
        {
            return new Query.DBCommand(string.Format("update [{0}_CT] set SyncStarted = 1", tableName));
        }

        /// <summary>
        /// Auditing is reported as unsupported, and the three audit command builders below throw
        /// NotSupportedException if called anyway.
        /// </summary>
        protected override bool SupportAuditing { get { return false; } }

        protected override Query.DBCommand GetCreateAuditTableCommand()
        {
            throw new NotSupportedException();
        }

        protected override Query.DBCommand GetCreateAuditTriggerDataTableCommand(SyncSchemaTable table)
        {
            throw new NotSupportedException();
        }

        protected override Query.DBCommand GetDropAuditTriggerDataTableCommand(SyncSchemaTable table)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Adds a column to the data table. For example, string column Name of type nvarchar on
        /// table Order gives: ALTER TABLE "OrderRaw" ADD COLUMN "Name" TEXT COLLATE NOCASE; while
        /// non-string columns end with just ";". An unmapped DataType throws from
        /// GetColumnTypeForType before any SQL is returned.
        /// </summary>
        protected override Query.DBCommand GetAddColumnCommand(SyncSchemaTable table, SyncSchemaColumn column)
        {
            string sqlQuery = "ALTER TABLE \"" + table.TableName + "Raw\" ADD COLUMN ";
            sqlQuery += "\"" + column.ColumnName + "\" ";
            var columnType = GetColumnTypeForType(column);
            sqlQuery += columnType;
           
            // This is required so that string comparisons use the semantics
            // used by the server instead of SQLite. (ie: case-insensitivity)
            if (column.ClrType == typeof(string))
                sqlQuery += " COLLATE NOCASE;";
            else
                sqlQuery += ";";
            return new Query.DBCommand(sqlQuery);
        }

        /// <summary>
        /// Counts every log row for the table, whether or not it has been flagged for sync.
        /// </summary>
        protected override Query.DBCommand GetLocalDataCountCommand(string tableName)
        {
            return new Query.DBCommand("SELECT COUNT(*) FROM [" + tableName + "_CT]");
        }

        /// <summary>
        /// Returns the highest ROWID among the first rows log rows in ROWID order, or 0 when the
        /// log is empty. For example, rows = 500 over ROWIDs 1..800 gives 500, and over ROWIDs
        /// 1..300 gives 300. This value can serve as the V2 syncCounter, capping a pass at that
        /// many changes.
        /// </summary>
        protected override Query.DBCommand GetLocalTimestampCommand(SyncSchemaTable table, int rows)
        {
            return new Query.DBCommand(string.Format("SELECT IFNULL(MAX(d.[ROWID]),0) FROM (SELECT [ROWID] FROM [{0}_CT] ORDER BY [ROWID] ASC LIMIT {1}) AS d", table.TableName, rows));
        }

        /// <summary>
        /// Builds the V1 read of flagged changes: key columns come from the log row, and all other
        /// columns come from the current data row.
        /// </summary>
        protected override Query.DBCommand GetLocalDataCommandV1(SyncSchemaTable table)
        {
            string dataTableName = table.TableName + TableSuffix;
            string commandText = "SELECT DISTINCT ";

            foreach (SyncSchemaColumn ssc in table.PrimaryKeyColumns)
                commandText += string.Format("n.[{0}], ", ssc.ColumnName);

            foreach (SyncSchemaColumn ssc in table.NonPrimaryKeyColumns)
            {
                // Blob columns are not read in full. A null value stays null, and any other value
                // becomes the blob marker joined to the byte length. For example, a 2048-byte
                // value reads as the marker followed by 2048.
                if (ssc.ClrType == typeof(byte[]))
                    commandText += string.Format("case when d.[{0}] is null then null else '{1}' || length(d.[{0}]) end AS [{0}], ", ssc.ColumnName, EntityBinaryHolder.BlobMarker);
                else
                    commandText += string.Format("d.[{0}], ", ssc.ColumnName);
            }

            // The LEFT OUTER JOIN keeps log rows whose data row no longer exists, such as deletes.
            // Those rows come back with null data columns and their Operation value.
            commandText += "n.Operation AS [SYS_CHANGE_OPERATION] FROM [" + table.TableName + "_CT] n LEFT OUTER JOIN [" + dataTableName + "] d ON ";

            foreach (SyncSchemaColumn ssc in table.PrimaryKeyColumns)
                commandText += string.Format("d.[{0}] = n.[{0}] AND ", ssc.ColumnName);

            // Cuts the last "AND " and leaves a space before WHERE. This relies on at least one
            // key column having added its join term.
            commandText = commandText.Substring(0, commandText.Length - 4);
            commandText += " WHERE n.SyncStarted = 1";

            return new Query.DBCommand(commandText);
        }

        /// <summary>
        /// V2 read: the same shape as V1, plus the log ROWID returned as SYS_CHANGE_TIMESTAMP,
        /// limited to flagged rows with ROWID &lt;= syncCounter.
        /// </summary>
        protected override Query.DBCommand GetLocalDataCommandV2(SyncSchemaTable table, long syncCounter)
        {
            string dataTableName = table.TableName + TableSuffix;
            string commandText = "SELECT DISTINCT ";

            foreach (SyncSchemaColumn ssc in table.PrimaryKeyColumns)
                commandText += string.Format("n.[{0}], ", ssc.ColumnName);

            foreach (SyncSchemaColumn ssc in table.NonPrimaryKeyColumns)
            {
                if (ssc.ClrType == typeof(byte[]))
                    commandText += string.Format("case when d.[{0}] is null then null else '{1}' || length(d.[{0}]) end AS [{0}], ", ssc.ColumnName, EntityBinaryHolder.BlobMarker);
                else
                    commandText += string.Format("d.[{0}], ", ssc.ColumnName);
            }

            commandText += "n.Operation AS [SYS_CHANGE_OPERATION], n.[ROWID] AS [SYS_CHANGE_TIMESTAMP] FROM [" + table.TableName + "_CT] n LEFT OUTER JOIN [" + dataTableName + "] d ON ";

            foreach (SyncSchemaColumn ssc in table.PrimaryKeyColumns)
                commandText += string.Format("d.[{0}] = n.[{0}] AND ", ssc.ColumnName);

            commandText = commandText.Substring(0, commandText.Length - 4);
            // The ROWID bound matches the one used when flagging and cleaning, so read, flag and
            // delete all cover the same set of rows.
            commandText += " WHERE n.SyncStarted = 1 AND n.[ROWID] <= @p1";

            return new Query.DBCommand(commandText, syncCounter);
        }

        /// <summary>
        /// Collects the distinct ChangedColumns strings of every flagged log row for this entity's
        /// key. Key values are added to parms in the same order as the positional "?" markers.
        /// </summary>
        protected override Query.DBCommand GetChangedColumnsCommand(SyncSchemaTable table, Entity entity)
        {
            var commandText = "SELECT DISTINCT n.ChangedColumns FROM [" + table.TableName + "_CT] n WHERE ";

            var parms = new List<object>();
            foreach (var ssc in table.PrimaryKeyColumns)
            {
                commandText += string.Format("n.[{0}] = ? AND ", ssc.ColumnName);
                parms.Add(entity[ssc.ColumnName]);
            }

            // No trailing AND needs trimming, because this final condition is always appended
            // after the key terms.
            commandText += "n.SyncStarted = 1";

            return new Query.DBCommand(commandText, parms.ToArray());
        }

        /// <summary>
        /// Deletes the flagged log rows once a V1 pass is done. Rows logged after flagging stay in
        /// place.
        /// </summary>
        protected override Query.DBCommand GetLocalChangesCleanupCommandV1(SyncSchemaTable table)
        {
            return new Query.DBCommand(string.Format("DELETE FROM [{0}_CT] WHERE SyncStarted = 1", table.TableName));         
        }

        /// <summary>
        /// V2 cleanup deletes only rows that are both flagged and within the counter. Rows flagged
        /// with a higher ROWID stay.
        /// </summary>
        protected override Query.DBCommand GetLocalChangesCleanupCommandV2(SyncSchemaTable table, long syncCounter)
        {
            return new Query.DBCommand(string.Format("DELETE FROM [{0}_CT] WHERE SyncStarted = 1 AND [ROWID] <= @p1", table.TableName), syncCounter);
        }

        /// <summary>
        /// Deletes data rows that have a __Processed value, as long as no log row still refers to
        /// their key. Returns null for tables without a __Processed column.
        /// </summary>
        protected override Query.DBCommand GetProcessedRecordsCleanupCommand(SyncSchemaTable table, TimeSpan processedRetentionTimeSpan)
        {
            // There is no __Processed column - No need to continue
            if (!table.HasColumn("__Processed"))
                return null;
            var commandBuilder = new StringBuilder();
            commandBuilder.AppendFormat("delete from [{0}{1}] where __Processed is not null", table.TableName, TableSuffix);
            // Ensure that the record being deleted does not exists in the CT tables
            foreach (SyncSchemaColumn primaryKeyColumn in table.PrimaryKeyColumns)
                commandBuilder.AppendFormat(" and [{0}] not in (select [{0}] from [{1}_CT])", primaryKeyColumn.ColumnName, table.TableName);
            // If the retention specifies a non-zero value
            if (processedRetentionTimeSpan > TimeSpan.Zero)
                // We only discard the processed data is not too recent
                commandBuilder.Append(" and [__ProcessedDate] is not null and [__ProcessedDate] <= ?");
            // The cutoff parameter is now minus the retention. For example, a 7-day retention
            // deletes rows processed on or before a week ago. With zero or negative retention no
            // date clause is added, so the parameter is not referenced.
            return new Query.DBCommand(commandBuilder.ToString(), DateTime.UtcNow.Subtract(processedRetentionTimeSpan));
        }

        /// <summary>
        /// Deletes data rows that have a flagged log row with the same key, used for tables whose
        /// rows are only uploaded.
        /// </summary>
        protected override Query.DBCommand GetUploadOnlyCleanupCommandV1(SyncSchemaTable table)
        {
            // All key columns are matched against the same log row, so composite keys only match
            // rows that were actually logged.
            string commandText = "DELETE FROM [" + table.TableName + "Raw] WHERE EXISTS (SELECT 1 FROM [" + table.TableName + "_CT] c WHERE ";
            foreach (SyncSchemaColumn ssc in table.PrimaryKeyColumns)
            {
                commandText +=
                    string.Format("c.[{1}] = [{0}].[{1}] AND ",
                    table.TableName + TableSuffix, ssc.ColumnName);

                // For this table, each key term also excludes the 100 newest rows by Timestamp, so
                // the latest positions are kept even after upload.
                if (table.TableName == "velvobex_GeoPosition")
                {
                    commandText = string.Format("{0} [{1}].[{2}] NOT IN (SELECT g.[{2}] FROM [{1}] g ORDER BY g.[Timestamp] DESC LIMIT 100) AND ", commandText,
                    table.TableName + TableSuffix, ssc.ColumnName, table.TableName);
                }
            }

            // Remove the trailing AND...
            commandText = commandText.Substring(0, commandText.Length - 5) + " AND c.[SyncStarted] = 1)";

            return new Query.DBCommand(commandText);
        }

        /// <summary>
        /// V2 variant: the same correlated delete, bounded by the log ROWID counter, and it keeps
        /// the 100 newest GeoPosition rows by ROWID instead of Timestamp.
        /// </summary>
        protected override Query.DBCommand GetUploadOnlyCleanupCommandV2(SyncSchemaTable table, long syncCounter)
        {
            string commandText = "DELETE FROM [" + table.TableName + "Raw] WHERE EXISTS (SELECT 1 FROM [" + table.TableName + "_CT] c WHERE ";
            foreach (SyncSchemaColumn ssc in table.PrimaryKeyColumns)
            {
                commandText +=
                    string.Format("c.[{1}] = [{0}].[{1}] AND ",
                    table.TableName + TableSuffix, ssc.ColumnName);

                if (table.TableName == "velvobex_GeoPosition")
                {
                    commandText = string.Format("{0} [{1}].[{2}] NOT IN (SELECT g.[{2}] FROM [{1}] g ORDER BY g.[ROWID] DESC LIMIT 100) AND ", commandText,
                    table.TableName + TableSuffix, ssc.ColumnName, table.TableName);
                }
            }

            // Remove the trailing AND...
            commandText = commandText.Substring(0, commandText.Length - 5) + " AND c.[SyncStarted] = 1 AND c.[ROWID] <= @p1)";

            return new Query.DBCommand(commandText, syncCounter);
        }

        #endregion

        #region Create Commands

        /// <summary>
        /// Creates the per-table state table. TableName compares case-insensitively, and
        /// IsFirstSync defaults to 0.
        /// </summary>
        protected override Query.DBCommand GetCreateTableStateTableCommand()
        {
            StringBuilder sqlCommandBuilder = new StringBuilder();
            sqlCommandBuilder.AppendFormat("CREATE TABLE IF NOT EXISTS [velvobex_TableState] (TableName TEXT NOT NULL COLLATE NOCASE, State REAL NOT NULL, IsFirstSync INTEGER NOT NULL DEFAULT (0))");
            return new Query.DBCommand(sqlCommandBuilder.ToString());
        }

        /// <summary>
        /// Upgrade steps for an existing state table: add IsFirstSync, then rewrite State 40 to 50.
        /// The ALTER will fail if the column is already present, since SQLite has no IF NOT EXISTS
        /// for columns.
        /// </summary>
        protected override Query.DBCommand[] GetUpdateTableStateTableCommand()
        {
            return new[] {
                new Query.DBCommand("ALTER TABLE [velvobex_TableState] ADD [IsFirstSync] INTEGER NOT NULL DEFAULT (0);"),
                new Query.DBCommand("UPDATE [velvobex_TableState] SET [State] = 50 WHERE [State] = 40")
            };
        }

        /// <summary>
        /// Creates the change log table: the key columns with their mapped types, then Operation,
        /// Timestamp, ChangedColumns and SyncStarted. It has no primary key, so one key can have
        /// many log rows.
        /// </summary>
        protected override Query.DBCommand GetCreateChangeTrackingTableCommand(SyncSchemaTable table)
        {
            StringBuilder sqlCommandBuilder = new StringBuilder();
            sqlCommandBuilder.AppendFormat("CREATE TABLE IF NOT EXISTS [{0}_CT] (", table.TableName);

            foreach (SyncSchemaColumn c in table.PrimaryKeyColumns)
                sqlCommandBuilder.AppendFormat("{0} {1}, ", c.ColumnName, GetColumnTypeForType(c));

            // The "[SyncStarted] INT NULL" text must stay exactly as written, because
            // GetSyncStartedFieldCheckCommand searches table definitions for this substring.
            sqlCommandBuilder.Append("Operation TEXT NOT NULL, Timestamp REAL NOT NULL, ChangedColumns TEXT NULL, [SyncStarted] INT NULL)");
            return new Query.DBCommand(sqlCommandBuilder.ToString());
        }

        /// <summary>
        /// Creates the data table with the key columns first, then the other columns (strings with
        /// NOCASE), then a composite PRIMARY KEY over the key columns.
        /// </summary>
        protected override Query.DBCommand GetCreateChangeTrackingDataTableCommand(SyncSchemaTable table)
        {
            StringBuilder sqlCommandBuilder = new StringBuilder();
            sqlCommandBuilder.AppendFormat("CREATE TABLE IF NOT EXISTS [{0}{1}] (", table.TableName, TableSuffix);

            foreach (SyncSchemaColumn c in table.PrimaryKeyColumns)
                sqlCommandBuilder.AppendFormat("{0} {1}, ", c.ColumnName, GetColumnTypeForType(c));

            foreach (SyncSchemaColumn c in table.NonPrimaryKeyColumns)
            {
                sqlCommandBuilder.AppendFormat("{0} {1} ", c.ColumnName, GetColumnTypeForType(c));

                if (c.ClrType == typeof(string))
                    sqlCommandBuilder.Append(" COLLATE NOCASE");

                sqlCommandBuilder.Append(", ");
            }

            // Mark primary key
            sqlCommandBuilder.Append("PRIMARY KEY (");
            foreach (SyncSchemaColumn c in table.PrimaryKeyColumns)
                sqlCommandBuilder.AppendFormat("{0}, ", c.ColumnName);

            // Removes the final ", " after the last key column name before closing the key list
            // and the column list.
            sqlCommandBuilder.Remove(sqlCommandBuilder.Length - 2, 2);
            sqlCommandBuilder.Append("))");

            return new Query.DBCommand(sqlCommandBuilder.ToString());
        }

        /// <summary>
        /// Drops the view and its three triggers by name, and IF EXISTS makes each drop a no-op
        /// when the object is absent.
        /// </summary>
        protected override Query.DBCommand GetDropChangeTrackingDataViewCommand(SyncSchemaTable table)
        {
            return new Query.DBCommand(string.Format("DROP VIEW IF EXISTS [{0}]", table.TableName));
        }

        protected override Query.DBCommand GetDropChangeTrackingDataViewUpdateTriggerCommand(SyncSchemaTable table)
        {
            return new Query.DBCommand(string.Format("DROP TRIGGER IF EXISTS UPDATE_{0}", table.TableName));
        }

        protected override Query.DBCommand GetDropChangeTrackingDataViewInsertTriggerCommand(SyncSchemaTable table)
        {
            return new Query.DBCommand(string.Format("DROP TRIGGER IF EXISTS INSERT_{0}", table.TableName));
        }

        protected override Query.DBCommand GetDropChangeTrackingDataViewDeleteTriggerCommand(SyncSchemaTable table)
        {
            return new Query.DBCommand(string.Format("DROP TRIGGER IF EXISTS DELETE_{0}", table.TableName));
        }

        /// <summary>
        /// The view is a plain SELECT * over the data table. Reads through it see the data, and
        /// writes are handled by the INSTEAD OF triggers created below.
        /// </summary>
        protected override Query.DBCommand GetCreateChangeTrackingDataViewCommand(SyncSchemaTable table)
        {
            StringBuilder sqlCommandBuilder = new StringBuilder();
            sqlCommandBuilder.AppendFormat("CREATE VIEW IF NOT EXISTS [" + table.TableName + "] AS SELECT * FROM [" + table.TableName + "Raw];");
            return new Query.DBCommand(sqlCommandBuilder.ToString());
        }

        /// <summary>
        /// Index name IX_&lt;table&gt;_&lt;column&gt; on the data table; IF NOT EXISTS lets this
        /// run again without error.
        /// </summary>
        protected override Query.DBCommand GetCreateIndexedColumnCommand(SyncSchemaTable table, SyncSchemaColumn column)
        {
            StringBuilder sqlCommandBuilder = new StringBuilder();
            sqlCommandBuilder.AppendFormat("CREATE INDEX IF NOT EXISTS [" + "IX_" + table.TableName + "_" + column.ColumnName + "] ON [" + table.TableName + "Raw] ([" + column.ColumnName + "]);");
            return new Query.DBCommand(sqlCommandBuilder.ToString());
        }

        /// <summary>
        /// Fixed indexes on the SurveyAnswerRaw and SurveyQuestionRaw tables, independent of the
        /// schema passed to other methods.
        /// </summary>
        protected override IList<Query.DBCommand> GetCreatePerformanceIndexCommands()
        {
            return new[] {
                new Query.DBCommand("create index if not exists IX_SurveyAnswer_Performance on SurveyAnswerRaw (SurveyQuestionId, SurveyHeaderId, ParentSurveyAnswerId, Visible)"),
                new Query.DBCommand("create index if not exists IX_SurveyAnswer_Performance2 on SurveyAnswerRaw (ParentSurveyAnswerId)"),
                new Query.DBCommand("create index if not exists IX_SurveyQuestion_Performance on SurveyQuestionRaw (SurveyTemplateId, Configuration, ParentSurveyQuestionId)")
            };
        }

        /// <summary>
        /// Finds _CT tables whose stored CREATE statement lacks the SyncStarted column text, so the
        /// base engine can add the column through GetCreateSyncStartedFieldCommand.
        /// </summary>
        protected override Query.DBCommand GetSyncStartedFieldCheckCommand()
        {
            return new Query.DBCommand("select name from sqlite_master where type = 'table' and name like '%_CT' and sql not like '%[SyncStarted] INT NULL%'");
        }

        protected override Query.DBCommand GetCreateSyncStartedFieldCommand(string tableName)
        {
            return new Query.DBCommand(string.Format("alter table [{0}] add [SyncStarted] INT NULL", tableName));
        }

        /// <summary>
        /// The 1 = 0 condition always returns no rows, so no table is ever reported as needing a
        /// SyncCounter column here.
        /// </summary>
        protected override Query.DBCommand GetSyncCounterFieldCheckCommand()
        {
            return new Query.DBCommand("select name from sqlite_master where 1 = 0");
        }

        protected override Query.DBCommand GetCreateSyncCounterFieldCommand(string tableName)
        {
            throw new InvalidOperationException("No implementation for SyncCounter on SQLite");
        }

        /// <summary>
        /// After a sync, stamps the current UTC time as __ProcessedDate on processed customer-table
        /// rows that have no log rows left. GetProcessedRecordsCleanupCommand later compares
        /// against this date. Returns null for non-customer tables and for gateway devices.
        /// </summary>
        protected override Query.DBCommand GetPostSyncCommand(SyncSchemaTable table, SyncDeviceType deviceType)
        {
            // Mark processed records that no longer have corresponding CT items with current date (for retention purposes)
            // Only process customer table...
            if (!table.IsCustomerTable || deviceType.IsGateway())
                return null;
            return
                new Query.DBCommand(string.Format(@"
                update [{0}Raw] set [__ProcessedDate] = ?
                where [__Processed] is not null
                    and [__ProcessedDate] is null
                    and not exists(select 1 from [{0}_CT] ct where ct.Id = [{0}Raw].Id)", table.TableName),
                    DateTime.UtcNow);
        }

        #endregion

        #region Common SQL Construction

        /// <summary>
        /// Builds an INSERT into the data table listing all columns. With forTrigger the values are
        /// new.[col] references; otherwise they are positional "?" markers in table.Columns order.
        /// </summary>
        protected override string GetInsertSql(SyncSchemaTable table, string tableName, bool forTrigger)
        {
            var sqlInsertBuilder = new StringBuilder();

            sqlInsertBuilder.Append("INSERT INTO [").Append(table.TableName).Append(TableSuffix).Append("] (");
            foreach (var col in table.Columns)
            {
                sqlInsertBuilder.Append("[").Append(col.ColumnName).Append("], ");
            }
            // Removes the trailing ", " after the column list; the same trim is repeated after the
            // value list.
            sqlInsertBuilder = sqlInsertBuilder.Remove(sqlInsertBuilder.Length - 2, 2);
            sqlInsertBuilder.Append(") VALUES (");
            foreach (SyncSchemaColumn col in table.Columns)
            {
                if (forTrigger)
                {
                    sqlInsertBuilder.Append("new.[").Append(col.ColumnName).Append("]");
                }
                else
                {
                    sqlInsertBuilder.Append("?");
                }
                sqlInsertBuilder.Append(", ");
            }
            sqlInsertBuilder = sqlInsertBuilder.Remove(sqlInsertBuilder.Length - 2, 2);
            sqlInsertBuilder.Append(")");            

            return sqlInsertBuilder.ToString();
        }

        /// <summary>
        /// Generate an update command for the provided table
        /// </summary>
        /// <remarks>
        /// If forTrigger = true, parameters will be pulled from new.[ColumnName], otherwise they will be parameters (?)
        /// </remarks>
        /// <param name="forTrigger">If the generated command should be for a trigger (new.[ColumnName]) or not (?) for parameters</param>
        /// <returns>Update SQL for the provided table</returns>
        protected override string GetUpdateSql(SyncSchemaTable table, string tableName, bool forTrigger)
        {
            // Builds an UPDATE on the data table: SET assigns every non-key column and WHERE
            // matches every key column. Positional parameters are therefore the non-key values
            // first, then the key values.
            string sqlUpdate = string.Empty;
            // Construct the update command
            sqlUpdate = "UPDATE [" + table.TableName + "Raw]";
            // With no non-key columns, SET is omitted entirely and the statement has only the
            // table and WHERE clause.
            if (table.NonPrimaryKeyColumns.Any())
            {
                sqlUpdate += " SET ";
                foreach (SyncSchemaColumn col in table.NonPrimaryKeyColumns)
                {
                    sqlUpdate += "[" + col.ColumnName + "] = " + (forTrigger ? "new.[" + col.ColumnName + "]" : "?") + ", ";
                }
                sqlUpdate = sqlUpdate.Remove(sqlUpdate.Length - 2, 2);
            }
            if(table.PrimaryKeyColumns.Any())
            {
                sqlUpdate += " WHERE ";
                foreach (SyncSchemaColumn col in table.PrimaryKeyColumns)
                {
                    sqlUpdate += "[" + col.ColumnName + "] = " + (forTrigger ? "new.[" + col.ColumnName + "]" : "?") + " AND ";
                }
                // Length - 5 strips the last " AND " after the final key term.
                sqlUpdate = sqlUpdate.Remove(sqlUpdate.Length - 5, 5);
            }
            return sqlUpdate;
        }

        /// <summary>
        /// Deletes by key. In trigger form it reads old.[col], because a DELETE trigger only has
        /// the removed row's old values.
        /// </summary>
        protected override string GetDeleteSql(SyncSchemaTable table, string tableName, bool forTrigger)
        {
            string sqlDelete = string.Empty;
            sqlDelete = "DELETE FROM [" + table.TableName + "Raw] WHERE ";
            foreach (SyncSchemaColumn col in table.PrimaryKeyColumns)
            {
                sqlDelete += "[" + col.ColumnName + "] = " + (forTrigger ? "old.[" + col.ColumnName + "]" : "?") + " AND ";
            }
            sqlDelete = sqlDelete.Remove(sqlDelete.Length - 5, 5);
            return sqlDelete;
        }

        #endregion

        #region Trigger Commands

        /// <summary>
        /// The UPDATE trigger on the view first logs a 'U' row with the new key values, then
        /// applies the update to the data table. It logs on every update, even if a row for that
        /// key is already pending.
        /// </summary>
        protected override Query.DBCommand GetCreateChangeTrackingDataViewUpdateTriggerCommand(SyncSchemaTable table)
        {
            var updateSql = GetUpdateSql(table, table.TableName, true);
            var sqlCommandBuilder = new StringBuilder();
            sqlCommandBuilder.AppendFormat("CREATE TRIGGER IF NOT EXISTS UPDATE_{0} INSTEAD OF UPDATE ON [{0}] ", table.TableName);
            sqlCommandBuilder.AppendFormat("BEGIN INSERT INTO [{0}_CT] (", table.TableName);
            foreach (SyncSchemaColumn c in table.PrimaryKeyColumns)
                sqlCommandBuilder.AppendFormat("{0}, ", c.ColumnName);
            sqlCommandBuilder.Append("Operation, Timestamp, ChangedColumns) ");
            sqlCommandBuilder.Append("SELECT ");
            foreach (SyncSchemaColumn c in table.PrimaryKeyColumns)
                sqlCommandBuilder.AppendFormat("new.{0}, ", c.ColumnName);
            sqlCommandBuilder.AppendFormat("'U',strftime('%s','now'), ");
            // ChangedColumns concatenates "name|" for each column whose value differs, with
            // null-versus-non-null counted as a change. For example, with columns A and B where
            // only B changed, the value is "B|". Removing the last three characters drops the
            // trailing " || ".
            if (table.Columns.Any()) {
                foreach (SyncSchemaColumn c in table.Columns)
                    sqlCommandBuilder.AppendFormat("CASE WHEN new.{0} <> old.{0} OR (new.{0} IS NULL AND old.{0} IS NOT NULL OR old.{0} IS NULL AND new.{0} IS NOT NULL) THEN '{0}|' ELSE '' END || ", c.ColumnName);
                // Remove last concat...
                sqlCommandBuilder.Remove(sqlCommandBuilder.Length - 3, 3);
            }
            else
                sqlCommandBuilder.Append("NULL");
            sqlCommandBuilder.Append(";");
            sqlCommandBuilder.Append(updateSql + "; ");
            sqlCommandBuilder.Append("END; ");
            return new Query.DBCommand(sqlCommandBuilder.ToString());
        }

        /// <summary>
        /// The INSERT trigger logs an 'I' row only when the log has no row for that key yet, then
        /// inserts into the data table. Re-inserting a key that already has a pending change adds
        /// no log row.
        /// </summary>
        protected override Query.DBCommand GetCreateChangeTrackingDataViewInsertTriggerCommand(SyncSchemaTable table)
        {
            var insertSql = GetInsertSql(table, table.TableName, true);
            var sqlCommandBuilder = new StringBuilder();
            sqlCommandBuilder.AppendFormat("CREATE TRIGGER IF NOT EXISTS INSERT_{0} INSTEAD OF INSERT ON [{0}] ", table.TableName);
            sqlCommandBuilder.AppendFormat("BEGIN INSERT INTO [{0}_CT] (", table.TableName);
            foreach (SyncSchemaColumn c in table.PrimaryKeyColumns)
                sqlCommandBuilder.AppendFormat("{0}, ", c.ColumnName);
            sqlCommandBuilder.Append("Operation, Timestamp, ChangedColumns) ");
            sqlCommandBuilder.Append("SELECT ");
            foreach (SyncSchemaColumn c in table.PrimaryKeyColumns)
                sqlCommandBuilder.AppendFormat("new.{0}, ", c.ColumnName);
            sqlCommandBuilder.AppendFormat("'I',strftime('%s','now'),NULL WHERE NOT EXISTS (SELECT 1 FROM [{0}_CT] WHERE ", table.TableName);
            foreach (SyncSchemaColumn c in table.PrimaryKeyColumns)
                sqlCommandBuilder.AppendFormat("[{0}] = new.{0} AND ", c.ColumnName);
            // Strips the trailing " AND " from the NOT EXISTS key match before closing the
            // subquery.
            sqlCommandBuilder.Remove(sqlCommandBuilder.Length - 5, 5);
            sqlCommandBuilder.Append("); ");
            sqlCommandBuilder.Append(insertSql + "; ");
            sqlCommandBuilder.Append("END; ");
            return new Query.DBCommand(sqlCommandBuilder.ToString());
        }

        /// <summary>
        /// The DELETE trigger always logs a 'D' row with the old key values and null
        /// ChangedColumns, then deletes from the data table.
        /// </summary>
        protected override Query.DBCommand GetCreateChangeTrackingDataViewDeleteTriggerCommand(SyncSchemaTable table)
        {
            var deleteSql = GetDeleteSql(table, table.TableName, true);
            var sqlCommandBuilder = new StringBuilder();
            sqlCommandBuilder.AppendFormat("CREATE TRIGGER IF NOT EXISTS DELETE_{0} INSTEAD OF DELETE ON [{0}] ", table.TableName);
            sqlCommandBuilder.AppendFormat("BEGIN\r\n");
            sqlCommandBuilder.AppendFormat("INSERT INTO [{0}_CT] (", table.TableName);
            foreach (SyncSchemaColumn c in table.PrimaryKeyColumns)
                sqlCommandBuilder.AppendFormat("{0}, ", c.ColumnName);
            sqlCommandBuilder.Append("Operation, Timestamp, ChangedColumns) ");
            sqlCommandBuilder.Append("SELECT ");
            foreach (SyncSchemaColumn c in table.PrimaryKeyColumns)
                sqlCommandBuilder.AppendFormat("old.{0}, ", c.ColumnName);
            sqlCommandBuilder.Append("'D',strftime('%s','now'), NULL; ");
            sqlCommandBuilder.Append(deleteSql + ";\r\n");
            sqlCommandBuilder.Append("END; ");
            return new Query.DBCommand(sqlCommandBuilder.ToString());
        }
        #endregion

        #region Miscellaneous Commands

        /// <summary>
        /// Index on the log table's key columns, which supports the key lookups and joins against
        /// the log done by the read, cleanup and trigger commands.
        /// </summary>
        protected override Query.DBCommand GetCreateChangeTrackingTableIndexCommand(SyncSchemaTable table)
        {
            var sqlCommandBuilder = new StringBuilder();
            sqlCommandBuilder.AppendFormat("CREATE INDEX IF NOT EXISTS [{0}_CT_IDX] ON [{0}_CT] (", table.TableName);
            foreach (SyncSchemaColumn c in table.PrimaryKeyColumns)
                sqlCommandBuilder.AppendFormat("{0}, ", c.ColumnName);
            sqlCommandBuilder.Remove(sqlCommandBuilder.Length - 2, 2);
            sqlCommandBuilder.Append(");");
            return new Query.DBCommand(sqlCommandBuilder.ToString());
        }

        /// <summary>
        /// Query to pull the anchor for change tracking for the provided row [CHANGE_TIMESTAMP]
        /// </summary>
        /// <param name="table">table being queried</param>
        /// <param name="entity">entity with primary keys</param>
        /// <returns>Command for querying change tracking anchor</returns>
        protected override Query.DBCommand GetChangeTrackingAnchorSql(SyncSchemaTable table, EntityStub entity)
        {
            // Walk primary keys and construct where clause
            var sqlAnchorBuilder = new StringBuilder("SELECT MAX([Timestamp]) FROM [" + table.TableName + "_CT] WHERE ");
            // Key values are added in key-column order to match the "?" markers. MAX yields null
            // when the key has no log rows.
            List<object> values = new List<object>();
            foreach (var ssc in table.PrimaryKeyColumns)
            {
                sqlAnchorBuilder.AppendFormat("[{0}] = ? AND ", ssc.ColumnName);
                values.Add(entity[ssc.ColumnName]);
            }
            sqlAnchorBuilder.Remove(sqlAnchorBuilder.Length - 5, 5);
            return new Query.DBCommand(sqlAnchorBuilder.ToString(), values.ToArray());
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Helper function for generating the data type of a specified column
        /// </summary>
        /// <param name="column">column whose SQLite type is needed</param>
        private string GetColumnTypeForType(SyncSchemaColumn column)
        {
            // Maps the column's DataType name to a SQLite column type; any unlisted name throws.
            switch (column.DataType)
            {
                case "nvarchar":
                case "char":
                case "ntext":
                    return "TEXT";
                case "decimal":
                    return "REAL";
                case "int":
                case "bit":
                case "bigint":
                case "timestamp":
                    return "INTEGER";
                case "uniqueidentifier":
                    return "TEXT";
                case "datetime":
                    return "INTEGER";
                case "datetimeoffset":
                    return "TEXT";
                case "image":
                    return "BLOB";
                case "varbinary":
                    return "BLOB";
                // Only binary with MaxLength 8 becomes INTEGER; binary of any other length falls
                // to the default case and throws.
                case "binary" when column.MaxLength == 8:
                    return "INTEGER";
                default:
                    throw new Exception(column.DataType + " not supported.");
            }
        }

        #endregion
    }
}
