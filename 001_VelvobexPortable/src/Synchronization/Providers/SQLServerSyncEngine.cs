/*
 * Generates the SQL Server statements that track local changes per table and hand them over for
 * sync. Each synced table gets a data table (created as TableName plus TableSuffix, addressed
 * elsewhere as {Table}Raw) and a view of its rows that are not soft-deleted. INSTEAD OF triggers
 * on that view log each write into {Table}_CT, with an operation letter, a seconds-since-1970
 * timestamp and an identity SyncCounter, before applying the write to the data table. A sync flags
 * log rows with SyncStarted = 1, reads them joined to the data rows, and then deletes or
 * soft-deletes by the same flag; the V2 variants also bound each step by one SyncCounter value.
 * The methods keep no state and most build fresh text from the SyncSchemaTable passed in, so call
 * order is up to the caller: the log and data tables must exist before the view and its triggers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autofac;
using Velvobex.Portable.Database;
using Velvobex.Portable.Query;

namespace Velvobex.Portable.Synchronization.Providers
{
    public class SQLServerSyncEngine : SyncEngine
    {
        public SQLServerSyncEngine(ILifetimeScope lifetimeScope)
            : base(lifetimeScope)
        {
        }

        protected override bool SupportAuditing => true;

        /// <summary>
        /// Returns the current UTC time as whole seconds since 1970-01-01, the same expression the
        /// view triggers store in each log row's [Timestamp]; one hour after the epoch yields 3600.
        /// The ODBC escape {d '...'} goes straight to the constructor, so its braces need no
        /// doubling here, unlike in the AppendFormat calls in the triggers.
        /// </summary>
        protected override DBCommand GetStartingSyncAnchorCommand()
        {
            return new DBCommand(@"SELECT CAST(DATEDIFF(SECOND,{d '1970-01-01'}, GETUTCDATE()) AS BIGINT)");
        }

        protected override DBCommand GetSetSyncStartedFlagCommandV2(string tableName, long syncCounter)
        {
            return new DBCommand($"update [{tableName}_CT] set SyncStarted = 1 WHERE [SyncCounter] <= @p1", syncCounter);
        }

        /// <summary>
        /// Unlike the V2 form, this flags every row present in the log when it runs, with no
        /// counter bound.
        /// </summary>
        protected override DBCommand GetSetSyncStartedFlagCommandV1(string tableName)
        {
            return new DBCommand($"update [{tableName}_CT] set SyncStarted = 1");
        }

        /// <summary>
        /// Counts all log rows of the table, whether flagged or not.
        /// </summary>
        protected override DBCommand GetLocalDataCountCommand(string tableName)
        {
            return new DBCommand("SELECT COUNT(*) FROM [" + tableName + "_CT]");
        }

        /// <summary>
        /// Takes the first `rows` log rows by ascending SyncCounter and returns the largest counter
        /// among them, or 0 for an empty log. Example: counters 5, 6, 9 and 12 with rows = 3 give
        /// 9, and a V2 command bound to 9 then covers exactly those three rows. Gaps in the
        /// identity sequence do not matter, because the result is a counter value and not a row
        /// count.
        /// </summary>
        protected override DBCommand GetLocalTimestampCommand(SyncSchemaTable table, int rows)
        {
            var sql = $"SELECT ISNULL(MAX(d.[SyncCounter]),0) FROM (SELECT TOP({rows}) [SyncCounter] FROM [" + table.TableName + "_CT] ORDER BY [SyncCounter] ASC) d";
            return new DBCommand(sql);
        }

        /// <summary>
        /// Reads each flagged log entry joined to its current data row. Key columns come from the
        /// log alias n and the other columns from the data alias d, and the operation letter is
        /// exposed as SYS_CHANGE_OPERATION. The LEFT OUTER JOIN keeps log entries that have no data
        /// row, with NULL non-key columns. DISTINCT collapses repeated entries with the same key
        /// and operation into one result row.
        /// </summary>
        protected override DBCommand GetLocalDataCommandV1(SyncSchemaTable table)
        {
            var dataTableName = table.TableName + TableSuffix;
            var sql = "SELECT ";
            foreach (var pkColumn in table.PrimaryKeyColumns)
            {
                sql += $"n.[{pkColumn.ColumnName}], ";
            }
            foreach (var nonPkColumn in table.NonPrimaryKeyColumns)
            {
                sql += $"d.[{nonPkColumn.ColumnName}], ";
            }
            sql += "n.[Operation] AS [SYS_CHANGE_OPERATION] FROM (SELECT DISTINCT ";
            foreach (var pkColumn in table.PrimaryKeyColumns)
            {
                sql += $"[{pkColumn.ColumnName}], ";
            }
            sql = sql + "[Operation] FROM [" + table.TableName + "_CT] WHERE [SyncStarted] = 1) n LEFT OUTER JOIN [" + dataTableName + "] d ON ";
            foreach (var column in table.PrimaryKeyColumns)
            {
                sql += $"d.[{column.ColumnName}] = n.[{column.ColumnName}] AND ";
            }
            // Strips the five-character " AND " left by the join loop, and only when the loop
            // appended at least one condition.
            if (table.PrimaryKeyColumns.Any())
            {
                sql = sql.Remove(sql.Length - 5, 5);
            }
            return new DBCommand(sql);
        }

        protected override DBCommand GetLocalDataCommandV2(SyncSchemaTable table, long syncCounter)
        {
            var dataTableName = table.TableName + TableSuffix;
            var sql = "SELECT ";
            foreach (var pkColumn in table.PrimaryKeyColumns)
            {
                sql += $"n.[{pkColumn.ColumnName}], ";
            }
            foreach (var nonPkColumn in table.NonPrimaryKeyColumns)
            {
                sql += $"d.[{nonPkColumn.ColumnName}], ";
            }
            sql += "n.[Operation] AS [SYS_CHANGE_OPERATION], n.[SyncCounter] AS [SYS_CHANGE_TIMESTAMP] FROM (SELECT ";
            foreach (var pkColumn in table.PrimaryKeyColumns)
            {
                sql += $"[{pkColumn.ColumnName}], ";
            }
            sql = sql + "[Operation],[SyncCounter] FROM [" + table.TableName + "_CT] WHERE [SyncStarted] = 1 AND [SyncCounter] <= @p1) n LEFT OUTER JOIN [" + dataTableName + "] d ON ";
            foreach (var column in table.PrimaryKeyColumns)
            {
                sql += $"d.[{column.ColumnName}] = n.[{column.ColumnName}] AND ";
            }
            if (table.PrimaryKeyColumns.Any())
            {
                sql = sql.Remove(sql.Length - 5, 5);
            }
            return new DBCommand(sql, syncCounter);
        }

        protected override DBCommand GetChangedColumnsCommand(SyncSchemaTable table, Entity entity)
        {
            var sql = "SELECT DISTINCT n.ChangedColumns FROM [" + table.TableName + "_CT] n WHERE ";
            var parameters = new List<object>();
            var i = 1;
            foreach (var column in table.PrimaryKeyColumns)
            {
                sql += $"n.[{column.ColumnName}] = @p" + i + " AND ";
                parameters.Add(entity[column.ColumnName]);
                i++;
            }
            sql += "n.SyncStarted = 1";
            return new DBCommand(sql, parameters.ToArray());
        }

        /// <summary>
        /// Deletes every flagged log row. Rows logged after flagging are still unflagged, so they
        /// survive.
        /// </summary>
        protected override DBCommand GetLocalChangesCleanupCommandV1(SyncSchemaTable table)
        {
            return new DBCommand($"DELETE FROM [{table.TableName}_CT] WHERE SyncStarted = 1");
        }

        protected override DBCommand GetLocalChangesCleanupCommandV2(SyncSchemaTable table, long syncCounter)
        {
            return new DBCommand($"DELETE FROM [{table.TableName}_CT] WHERE SyncStarted = 1 AND [SyncCounter] <= @p1", syncCounter);
        }

        protected override DBCommand GetProcessedRecordsCleanupCommand(SyncSchemaTable table, TimeSpan processedRetentionTimeSpan)
        {
            return null;
        }

        /// <summary>
        /// Soft-deletes data rows whose key appears in a flagged log row by stamping [__Deleted]
        /// with the current UTC time, which hides them from the view built by
        /// GetCreateChangeTrackingDataViewCommand. The Substring drops the last " AND " before the
        /// SyncStarted condition is appended.
        /// </summary>
        protected override DBCommand GetUploadOnlyCleanupCommandV1(SyncSchemaTable table)
        {
            var sql = "UPDATE [" + table.TableName + "Raw] SET [__Deleted] = GETUTCDATE() WHERE EXISTS (SELECT 1 FROM [" + table.TableName + "_CT] c WHERE ";
            foreach (var column in table.PrimaryKeyColumns)
            {
                // All key columns are matched against the same log row, so composite keys
                // only match rows that were actually logged.
                sql += $"c.[{column.ColumnName}] = [{table.TableName + TableSuffix}].[{column.ColumnName}] AND ";
            }
            sql = sql.Substring(0, sql.Length - 5) + " AND c.[SyncStarted] = 1)";
            return new DBCommand(sql);
        }

        protected override DBCommand GetUploadOnlyCleanupCommandV2(SyncSchemaTable table, long syncCounter)
        {
            var sql = "UPDATE [" + table.TableName + "Raw] SET [__Deleted] = GETUTCDATE() WHERE EXISTS (SELECT 1 FROM [" + table.TableName + "_CT] c WHERE ";
            foreach (var column in table.PrimaryKeyColumns)
            {
                sql += $"c.[{column.ColumnName}] = [{table.TableName + TableSuffix}].[{column.ColumnName}] AND ";
            }
            sql = sql.Substring(0, sql.Length - 5) + " AND c.[SyncStarted] = 1 AND c.[SyncCounter] <= @p1)";
            return new DBCommand(sql, syncCounter);
        }

        /// <summary>
        /// Creates the table-state table only when no user table of that name exists in dbo, so
        /// running it again leaves an existing table untouched. TableName is the clustered key, so
        /// each synced table has at most one state row, and IsFirstSync defaults to 0. The extended
        /// property sits inside the same BEGIN...END, so it is added only when the table is
        /// created.
        /// </summary>
        protected override DBCommand GetCreateTableStateTableCommand()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[velvobex_TableState]') AND type in (N'U'))\r\nBEGIN\r\n");
            sb.AppendFormat(@"CREATE TABLE [velvobex_TableState] ([TableName] [nvarchar](256) NOT NULL, [State] [bigint] NOT NULL, [IsFirstSync] BIT NOT NULL DEFAULT (0), CONSTRAINT [PK_velvobex_TableState] PRIMARY KEY CLUSTERED ([TableName] ASC))");
            sb.AppendFormat(
                $@"EXEC sp_addextendedproperty N'microsoft_database_tools_support', N'refactoring log', N'schema', N'dbo', N'table', N'velvobex_TableState'"
                );
            sb.Append("\r\nEND");
            return new DBCommand(sb.ToString());
        }

        /// <summary>
        /// Creates the audit table with the same existence guard. Each audit row records one column
        /// change of one object: text values go to OldValue/NewValue and binary values to
        /// OldBinaryValue/NewBinaryValue, as chosen by the audit trigger. AuditId, AuditDateUtc and
        /// EventType are filled by their defaults when omitted.
        /// </summary>
        protected override DBCommand GetCreateAuditTableCommand()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[velvobex_Audit]') AND type in (N'U'))\r\nBEGIN\r\n");
            sb.AppendFormat(@"CREATE TABLE [velvobex_Audit] ([AuditId] [uniqueidentifier] NOT NULL DEFAULT (newid()),[TableName] [nvarchar](128) NOT NULL,[ColumnName] [nvarchar](128) NOT NULL,[AuditDateUtc] [datetime] NOT NULL DEFAULT (getutcdate()),[UserId] [uniqueidentifier] NULL,[CustomerId] [uniqueidentifier] NULL,[OldValue] [nvarchar](max) NULL, [NewValue] [nvarchar](max) NULL, [OldBinaryValue] [varbinary](max) NULL, [NewBinaryValue] [varbinary](max) NULL, [ObjectId] [uniqueidentifier] NOT NULL, [WorkflowProcessed] [datetime] NULL, [EventType] [int] NOT NULL DEFAULT (0), PRIMARY KEY CLUSTERED ([AuditId] ASC))");
            sb.AppendFormat(
                $@"EXEC sp_addextendedproperty N'microsoft_database_tools_support', N'refactoring log', N'schema', N'dbo', N'table', N'velvobex_Audit'"
                );
            sb.Append("\r\nEND");
            return new DBCommand(sb.ToString());
        }

        /// <summary>
        /// Returns two statements for an existing state table. The first adds IsFirstSync with
        /// default 0, and the second rewrites rows whose State is 40 to 50.
        /// </summary>
        protected override DBCommand[] GetUpdateTableStateTableCommand()
        {
            return new[] {
				new DBCommand(@"ALTER TABLE [velvobex_TableState] ADD [IsFirstSync] BIT NOT NULL DEFAULT (0)"),
				new DBCommand(@"UPDATE [velvobex_TableState] SET [State] = 50 WHERE [State] = 40")
			};
        }

        /// <summary>
        /// Creates the change log {Table}_CT if it is missing. SyncCounter is an identity starting
        /// at 1, which gives each logged change an increasing number for the V2 bounds. Key columns
        /// get the same mapped types as in the data table but no key constraint, so one key can
        /// have several log rows. The script ends with select 1 when it created the table and
        /// select 0 when the table already existed, so one scalar tells the caller which case
        /// happened.
        /// </summary>
        protected override DBCommand GetCreateChangeTrackingTableCommand(SyncSchemaTable table)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[{0}_CT]') AND type in (N'U'))\r\nBEGIN\r\n", table.TableName);
            sb.AppendFormat("CREATE TABLE [{0}_CT] (", table.TableName);
            sb.AppendFormat("[SyncCounter] bigint NOT NULL IDENTITY (1, 1), ");
            foreach (var column in table.PrimaryKeyColumns)
            {
                sb.AppendFormat("[{0}] {1}, ", column.ColumnName, GetColumnTypeForType(column));
            }
            sb.AppendFormat("[Operation] nvarchar(1) NOT NULL, [Timestamp] bigint NOT NULL, [ChangedColumns] nvarchar(MAX) NULL, [SyncStarted] BIT NULL)")
                .AppendLine();
            sb.AppendFormat(
                @"EXEC sp_addextendedproperty N'microsoft_database_tools_support', N'refactoring log', N'schema', N'dbo', N'table', N'{0}_CT' ",
                table.TableName).AppendLine();
            sb.AppendLine(@"select 1");
            sb.AppendLine("END");
            sb.AppendLine("ELSE");
            sb.AppendLine("select 0");
            return new DBCommand(sb.ToString());
        }

        /// <summary>
        /// Creates the data table with all key and non-key columns, a nullable [__Deleted] datetime
        /// that serves as the soft-delete marker, and a clustered primary key over the key columns
        /// in their listed order. It reports 1 or 0 in the same way as the log table script.
        /// </summary>
        protected override DBCommand GetCreateChangeTrackingDataTableCommand(SyncSchemaTable table)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[{0}{1}]') AND type in (N'U'))\r\nBEGIN\r\n", table.TableName, TableSuffix);
            sb.AppendFormat("CREATE TABLE [{0}{1}] (", table.TableName, TableSuffix);
            foreach (var column in table.PrimaryKeyColumns)
            {
                sb.AppendFormat("[{0}] {1}, ", column.ColumnName, GetColumnTypeForType(column));
            }
            foreach (var column in table.NonPrimaryKeyColumns)
            {
                sb.AppendFormat("[{0}] {1}, ", column.ColumnName, GetColumnTypeForType(column));
            }
            sb.AppendFormat("[{0}] {1}, ", "__Deleted", "datetime");
            sb.AppendFormat(" CONSTRAINT [PK_{0}{1}] PRIMARY KEY CLUSTERED (", table.TableName, TableSuffix);
            foreach (var column in table.PrimaryKeyColumns)
            {
                sb.AppendFormat("[{0}] ASC, ", column.ColumnName);
            }
            // Removes the ", " after the last key column so that the constraint column list closes
            // cleanly.
            sb.Remove(sb.Length - 2, 2);
            sb.Append("))");
            sb.AppendFormat(
                $@"EXEC sp_addextendedproperty N'microsoft_database_tools_support', N'refactoring log', N'schema', N'dbo', N'table', N'{table.TableName}{TableSuffix}'").AppendLine();
            sb.AppendLine(@"select 1");
            sb.AppendLine("END");
            sb.AppendLine("ELSE");
            sb.AppendLine("select 0");
            return new DBCommand(sb.ToString());
        }

        /// <summary>
        /// Tables with more than one key column, or with auditing off, get a no-op SELECT 0,
        /// because the trigger joins inserted and deleted on the first key column only. Otherwise
        /// the whole trigger is created through sp_executesql as one N'...' literal, so every quote
        /// inside the trigger body is doubled.
        /// </summary>
        protected override DBCommand GetCreateAuditTriggerDataTableCommand(SyncSchemaTable table)
        {
            if (table.PrimaryKeyColumns.Count > 1 || !table.EnableAudit)
            {
                return new DBCommand("SELECT 0");
            }
            var sb = new StringBuilder();
            sb.AppendFormat("IF NOT EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[{0}{1}_AuditTrigger]'))\r\nBEGIN\r\n", table.TableName, TableSuffix);
            sb.AppendFormat(@"EXEC dbo.sp_executesql @statement = N'CREATE TRIGGER [{0}{1}_AuditTrigger] ON [{0}{1}] FOR INSERT, UPDATE ", table.TableName, TableSuffix).AppendLine();
            sb.AppendLine(@"AS");
            sb.AppendLine(@"BEGIN");
            sb.AppendLine("SET NOCOUNT ON;")
                .AppendLine();
            // Audit rows are written only when sync_info holds a row for this table with
            // last_sync_end set, so changes made before that point are not audited.
            sb.AppendLine(
                    @"IF EXISTS (SELECT 1 FROM sync_info WHERE table_name = ''" + table.TableName +
                    @"'' AND last_sync_end IS NOT NULL)")
                .AppendLine();

            sb.AppendLine("BEGIN").AppendLine();
            // Emits one INSERT per column and skips timestamp and computed columns. A row is
            // logged whenever the value differs, including a change from NULL to a value or back.
            // Because deleted is LEFT JOINed, an insert into the data table has no deleted row and
            // logs each non-NULL new value with a NULL old value. Example: Qty going from 3 to 5
            // writes ColumnName 'Qty', OldValue '3' and NewValue '5'.
            foreach (var col in table.Columns)
            {
                if (col.IsTimeStamp || col.IsComputed)
                {
                    continue;
                }

                // A null DataType is treated as empty so that the Contains("binary") tests cannot
                // throw. Any type containing "binary" is cast to varbinary(max) into the binary
                // columns, and every other type is cast to nvarchar(max).
                var dataType = col.DataType ?? string.Empty;
                sb.AppendFormat("\tINSERT INTO [velvobex_Audit] ([TableName], [ColumnName], [UserId], [CustomerId], [Objectid], [{0}], [{1}]) SELECT N''{2}'', N''{3}'', inserted.__UpdateId, inserted.__CustomerId, inserted.[{4}], cast(deleted.[{3}] as {5}), cast(inserted.[{3}] as {5}) from inserted left join deleted on inserted.[{4}] = deleted.[{4}] where (inserted.[{3}] is null and deleted.[{3}] is not null) or (inserted.[{3}] is not null and deleted.[{3}] is null) or (inserted.[{3}] <> deleted.[{3}])",
                    dataType.Contains("binary") || col.IsTimeStamp ? "OldBinaryValue" : "OldValue",
                    dataType.Contains("binary") || col.IsTimeStamp ? "NewBinaryValue" : "NewValue",
                    table.TableName, col.ColumnName, table.PrimaryKeyColumns[0].ColumnName, dataType.Contains("binary") || col.IsTimeStamp ? "varbinary(max)" : "nvarchar(max)").AppendLine();
            }
            sb.AppendLine("END").AppendLine();
            sb.AppendLine("SET NOCOUNT OFF;");
            sb.AppendLine(@"END'");
            sb.AppendLine(@"END");
            return new DBCommand(sb.ToString());
        }

        /// <summary>
        /// Drops the audit trigger only if it exists, so it runs whether or not a trigger was ever
        /// created.
        /// </summary>
        protected override DBCommand GetDropAuditTriggerDataTableCommand(SyncSchemaTable table)
        {
            var sb = new StringBuilder();
            sb.AppendFormat(
                @"IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[{0}{1}_AuditTrigger]')) DROP TRIGGER [dbo].[{0}{1}_AuditTrigger]",
                table.TableName, TableSuffix);
            return new DBCommand(sb.ToString());
        }

        /// <summary>
        /// Creates a view named after the table that shows only the rows of {Table}Raw whose
        /// [__Deleted] is NULL; the INSTEAD OF triggers are attached to this view. There is no
        /// existence check, so the view must be absent when this runs.
        /// </summary>
        protected override DBCommand GetCreateChangeTrackingDataViewCommand(SyncSchemaTable table)
        {
            var sb = new StringBuilder();
            sb.AppendFormat(@"CREATE VIEW [" + table.TableName + "] AS SELECT * FROM [" + table.TableName + "Raw] WHERE [__Deleted] IS NULL");
            return new DBCommand(sb.ToString());
        }

        /// <summary>
        /// Creates a nonclustered index IX_{Table}_{Column} on one column of {Table}Raw and reports
        /// 1 or 0 like the table scripts.
        /// </summary>
        protected override DBCommand GetCreateIndexedColumnCommand(SyncSchemaTable table, SyncSchemaColumn column)
        {
            var sb = new StringBuilder();
            sb.AppendFormat(@"IF NOT EXISTS (SELECT * FROM sys.indexes WHERE object_id = OBJECT_ID(N'[dbo].[" + table.TableName + "Raw]') AND name = N'IX_" + table.TableName + "_" + column.ColumnName + "') BEGIN").AppendLine();
            sb.AppendFormat(@"CREATE NONCLUSTERED INDEX [IX_" + table.TableName + "_" + column.ColumnName + "] ON [" + table.TableName + "Raw] ([" + column.ColumnName + "] ASC)").AppendLine();
            sb.AppendLine("select 1 END ELSE select 0");
            return new DBCommand(sb.ToString());
        }
        /// <summary>
        /// Lists user tables whose names end in _CT but have no SyncStarted column. In LIKE, a bare
        /// underscore matches any single character, so [_] is needed to match a literal underscore.
        /// </summary>
        protected override DBCommand GetSyncStartedFieldCheckCommand()
        {
            return new DBCommand("\r\n                select t.name from sys.tables t\r\n                where t.name like '%[_]CT' and t.type = 'U'\r\n                and not exists(select 1 from sys.columns c where c.object_id = t.object_id and c.name = 'SyncStarted')\r\n            ", CommandType.Text);
        }

        /// <summary>
        /// Runs the same check for the SyncCounter column.
        /// </summary>
        protected override DBCommand GetSyncCounterFieldCheckCommand()
        {
            return new DBCommand("\r\n                select t.name from sys.tables t\r\n                where t.name like '%[_]CT' and t.type = 'U'\r\n                and not exists(select 1 from sys.columns c where c.object_id = t.object_id and c.name = 'SyncCounter')\r\n            ", CommandType.Text);
        }

        /// <summary>
        /// Adds SyncStarted as a nullable bit, so existing log rows start unflagged.
        /// </summary>
        protected override DBCommand GetCreateSyncStartedFieldCommand(string tableName)
        {
            return new DBCommand($"alter table [{tableName}] add SyncStarted bit", CommandType.Text);
        }

        /// <summary>
        /// SQL Server numbers the existing rows when it adds an identity column, which lets the
        /// column be NOT NULL without a default.
        /// </summary>
        protected override DBCommand GetCreateSyncCounterFieldCommand(string tableName)
        {
            return new DBCommand($"alter table [{tableName}] add SyncCounter bigint NOT NULL IDENTITY (1, 1)", CommandType.Text);
        }
        /// <summary>
        /// Drops the view only when it exists. The name is concatenated into the check and
        /// formatted into the DROP, and both give the same name.
        /// </summary>
        protected override DBCommand GetDropChangeTrackingDataViewCommand(SyncSchemaTable table)
        {
            var sb = new StringBuilder();
            sb.AppendFormat(@"IF EXISTS (SELECT * FROM sys.views WHERE object_id = OBJECT_ID(N'[dbo].[" + table.TableName + "]')) DROP VIEW [dbo].[{0}]", table.TableName);
            return new DBCommand(sb.ToString());
        }

        /// <summary>
        /// Drops the view's INSTEAD OF UPDATE trigger, if it exists.
        /// </summary>
        protected override DBCommand GetDropChangeTrackingDataViewUpdateTriggerCommand(SyncSchemaTable table)
        {
            var sb = new StringBuilder();
            sb.AppendFormat(@"IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[UPDATE_{0}]')) DROP TRIGGER [dbo].[UPDATE_{0}]", table.TableName);
            return new DBCommand(sb.ToString());
        }

        /// <summary>
        /// Drops the view's INSTEAD OF INSERT trigger, if it exists.
        /// </summary>
        protected override DBCommand GetDropChangeTrackingDataViewInsertTriggerCommand(SyncSchemaTable table)
        {
            var sb = new StringBuilder();
            sb.AppendFormat(@"IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[INSERT_{0}]')) DROP TRIGGER [dbo].[INSERT_{0}]", table.TableName);
            return new DBCommand(sb.ToString());
        }

        /// <summary>
        /// Drops the view's INSTEAD OF DELETE trigger, if it exists.
        /// </summary>
        protected override DBCommand GetDropChangeTrackingDataViewDeleteTriggerCommand(SyncSchemaTable table)
        {
            var sb = new StringBuilder();
            sb.AppendFormat(@"IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[DELETE_{0}]')) DROP TRIGGER [dbo].[DELETE_{0}]", table.TableName);
            return new DBCommand(sb.ToString());
        }

        /// <summary>
        /// A table with no columns gets a print statement instead of a trigger. Otherwise the
        /// trigger runs two steps in order: it logs one 'U' row per updated key whose values
        /// changed, then runs the trigger form of GetUpdateSql to write the new values into
        /// {Table}Raw. That second step is needed because INSTEAD OF replaces the original update
        /// against the view.
        /// </summary>
        protected override DBCommand GetCreateChangeTrackingDataViewUpdateTriggerCommand(SyncSchemaTable table)
        {
            if (!table.Columns.Any())
            {
                return new DBCommand(string.Format(@"print 'no trigger for table {0} without columns!';", table.TableName));
            }

            var updateSql = GetUpdateSql(table, table.TableName, true);
            var sb = new StringBuilder();
            sb.AppendFormat(@"CREATE TRIGGER [UPDATE_{0}] ON [{0}] INSTEAD OF UPDATE AS " + "\r\n", table.TableName);
            sb.AppendFormat("BEGIN" + "\r\n" + "SET NOCOUNT ON;" + "\r\n" + @"INSERT INTO [{0}_CT] (", table.TableName);
            foreach (var column in table.PrimaryKeyColumns)
            {
                sb.AppendFormat("[{0}], ", column.ColumnName);
            }
            sb.AppendLine(@"[Operation], [Timestamp], [ChangedColumns]) ");
            sb.AppendLine("SELECT ");
            foreach (var column in table.PrimaryKeyColumns)
            {
                sb.AppendFormat("[{0}], ", column.ColumnName);
            }
            sb.AppendLine(@"[Operation], [Timestamp], [ChangedColumns] FROM ( ");
            sb.AppendLine("SELECT ");
            foreach (var column in table.PrimaryKeyColumns)
            {
                sb.AppendFormat("inserted.[{0}],\r\n", column.ColumnName);
            }
            sb.AppendFormat("'U' [Operation],\r\nCAST(DATEDIFF(SECOND,{{d '1970-01-01'}}, GETUTCDATE()) AS BIGINT) [Timestamp],\r\n ");
            // ChangedColumns concatenates "Name|" for each column, key columns included, whose old
            // and new values differ under a NULL-aware test. Example: changing Name and Qty gives
            // 'Name|Qty|'. An update that writes the same values gives '' and is filtered out
            // below, so it leaves no log row, although Raw is still updated.
            foreach (var column in table.Columns)
            {
                sb.AppendFormat(
                    "CASE WHEN inserted.[{0}] <> deleted.[{0}] OR (inserted.[{0}] IS NULL AND deleted.[{0}] IS NOT NULL OR deleted.[{0}] IS NULL AND inserted.[{0}] IS NOT NULL) THEN '{0}|' ELSE '' END + \r\n",
                    column.ColumnName);
            }
            // Removes the five-character " + \r\n" left after the last CASE term.
            sb.Remove(sb.Length - 5, 5).AppendLine(" [ChangedColumns]");
            sb.Append("FROM inserted INNER JOIN deleted ON ");
            foreach (var column in table.PrimaryKeyColumns)
            {
                sb.AppendFormat("inserted.[{0}] = deleted.[{0}] AND ", column.ColumnName);
            }
            // Removes the last " AND " of the key join.
            sb.Remove(sb.Length - 5, 5).AppendLine();
            sb.AppendLine(") as CT");
            sb.AppendLine("WHERE CT.ChangedColumns <> '';");
            sb.AppendLine();
            sb.AppendLine(updateSql);
            sb.AppendLine("END");
            return new DBCommand(sb.ToString());
        }

        /// <summary>
        /// The trigger logs an 'I' row with NULL ChangedColumns for each inserted key, then inserts
        /// all columns into {Table}Raw. No 'I' row is logged when any log entry already exists for
        /// that key, whatever its operation, so a key with pending entries keeps only its earlier
        /// ones.
        /// </summary>
        protected override DBCommand GetCreateChangeTrackingDataViewInsertTriggerCommand(SyncSchemaTable table)
        {
            var insertSql = GetInsertSql(table, table.TableName, true);
            var sb = new StringBuilder();
            sb.AppendFormat(@"CREATE TRIGGER [INSERT_{0}] ON [" + table.TableName + "] INSTEAD OF INSERT AS\r\n", table.TableName);
            sb.AppendFormat(@"BEGIN" + "\r\n" + "SET NOCOUNT ON;" + "\r\n" + @"INSERT INTO [{0}_CT] (", table.TableName);
            foreach (var column in table.PrimaryKeyColumns)
            {
                sb.AppendFormat("[{0}], ", column.ColumnName);
            }
            sb.Append(@"[Operation], [Timestamp], [ChangedColumns]) ");
            sb.Append("SELECT ");
            foreach (var column in table.PrimaryKeyColumns)
            {
                sb.AppendFormat("inserted.[{0}], ", column.ColumnName);
            }
            sb.AppendFormat("'I',CAST(DATEDIFF(SECOND,{{d '1970-01-01'}}, GETUTCDATE()) AS BIGINT),NULL FROM inserted WHERE NOT EXISTS (SELECT 1 FROM [{0}_CT] WHERE ", table.TableName);
            foreach (var column in table.PrimaryKeyColumns)
            {
                sb.AppendFormat("[{0}] = inserted.[{0}] AND ", column.ColumnName);
            }
            // Trims the last " AND " from the NOT EXISTS key match.
            sb.Remove(sb.Length - 5, 5);
            sb.Append(")\r\n");
            sb.Append(insertSql + "\r\n");
            sb.Append("END");
            return new DBCommand(sb.ToString());
        }

        /// <summary>
        /// The trigger logs a 'D' row for each deleted key unless a 'D' entry for that key is
        /// already logged. It then soft-deletes the row in {Table}Raw through the trigger form of
        /// GetDeleteSql, so deleting through the view never removes a row physically. The last "
        /// AND " of the key loop is followed by more conditions, so no trimming is needed.
        /// </summary>
        protected override DBCommand GetCreateChangeTrackingDataViewDeleteTriggerCommand(SyncSchemaTable table)
        {
            var deleteSql = GetDeleteSql(table, table.TableName, true);
            var sb = new StringBuilder();
            sb.AppendFormat(@"CREATE TRIGGER [DELETE_{0}] ON [" + table.TableName + "] INSTEAD OF DELETE AS\r\n", table.TableName);
            sb.AppendFormat(@"BEGIN" + "\r\n" + "SET NOCOUNT ON;");
            sb.AppendFormat(@"INSERT INTO [{0}_CT]  (", table.TableName);
            foreach (var column in table.PrimaryKeyColumns)
            {
                sb.AppendFormat("[{0}], ", column.ColumnName);
            }
            sb.Append(@"[Operation], [Timestamp], [ChangedColumns]) ");
            sb.Append("SELECT ");
            foreach (var column in table.PrimaryKeyColumns)
            {
                sb.AppendFormat("deleted.[{0}], ", column.ColumnName);
            }
            sb.AppendFormat("'D',CAST(DATEDIFF(SECOND,{{d '1970-01-01'}}, GETUTCDATE()) AS BIGINT), NULL FROM deleted WHERE NOT EXISTS (SELECT 1 FROM [{0}_CT] WHERE ", table.TableName);
            foreach (var column in table.PrimaryKeyColumns)
            {
                sb.AppendFormat("[{0}] = deleted.[{0}] AND ", column.ColumnName);
            }
            sb.Append(" deleted.[__Deleted] IS NULL AND [Operation] = 'D'");
            sb.Append(")\r\n");
            sb.Append(deleteSql + "\r\n");
            sb.Append("END\r\n");
            return new DBCommand(sb.ToString());
        }

        /// <summary>
        /// Creates a nonclustered index {Table}_CT_IDX on the log's key columns, which the
        /// triggers, GetChangedColumnsCommand and GetChangeTrackingAnchorSql filter by. It reports
        /// 1 or 0 like the table scripts.
        /// </summary>
        protected override DBCommand GetCreateChangeTrackingTableIndexCommand(SyncSchemaTable table)
        {
            var sb = new StringBuilder();
            sb.AppendFormat(@"IF NOT EXISTS (SELECT * FROM sys.indexes WHERE object_id = OBJECT_ID(N'[dbo].[{0}_CT]') AND name = N'{0}_CT_IDX') BEGIN", table.TableName).AppendLine();
            sb.AppendFormat("CREATE NONCLUSTERED INDEX [{0}_CT_IDX] ON [{0}_CT] (", table.TableName);
            foreach (var column in table.PrimaryKeyColumns)
            {
                sb.AppendFormat("[{0}] ASC, ", column.ColumnName);
            }
            sb.Remove(sb.Length - 2, 2);
            sb.Append(");").AppendLine();
            sb.AppendLine("select 1");
            sb.AppendLine("END");
            sb.AppendLine("ELSE");
            sb.AppendLine("select 0");
            return new DBCommand(sb.ToString());
        }

        protected override IList<DBCommand> GetCreatePerformanceIndexCommands()
        {
            return null;
        }

        protected override string GetInsertSql(SyncSchemaTable table, string tableName, bool forTrigger)
        {
          //Description: Process insert Sql statement
            string insertSql = string.Empty;
            int i = 1;

            insertSql = "INSERT INTO [" + table.TableName + "Raw] (";

            foreach (var col in table.Columns)
            {
                insertSql += "[" + col.ColumnName + "], ";
            }
            insertSql = insertSql.Remove(insertSql.Length - 2, 2);
            insertSql += ")";
            if (forTrigger)
            {
                insertSql += " SELECT ";
            }
            else
            {
                insertSql += " VALUES (";
            }
            foreach (var col in table.Columns)
            {
                insertSql += forTrigger ? "inserted.[" + col.ColumnName + "]" : "@p" + i.ToString();
                insertSql += ", ";
                i++;
            }
            insertSql = insertSql.Remove(insertSql.Length - 2, 2);
            if (!forTrigger)
            {
                insertSql += ")";
            }
            else
            {
                insertSql += " from inserted";
            }
            return insertSql;
        }

        /// <summary>
        /// Each of these three wraps GetPostSql with an operation letter; the letters are the same
        /// ones the view triggers log.
        /// </summary>
        protected override string GetPostInsertSql(SyncSchemaTable table, string tableName)
        {
            return GetPostSql(table, "I");
        }

        protected override string GetPostDeleteSql(SyncSchemaTable table, string tableName)
        {
            return GetPostSql(table, "D");
        }

        protected override string GetPostUpdateSql(SyncSchemaTable table, string tableName)
        {
            return GetPostSql(table, "U");
        }

        /// <summary>
        /// Runs a stored procedure named {Table}_PreSync only when one exists, so a missing
        /// procedure is not an error.
        /// </summary>
        protected override string GetPreSyncSql(SyncSchemaTable table, string tableName)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("IF EXISTS (SELECT * FROM sys.procedures WHERE name = N'{0}_PreSync')\r\n", table.TableName);
            sb.AppendFormat("\tEXECUTE [{0}_PreSync]", table.TableName);
            return sb.ToString();
        }

        /// <summary>
        /// Follows the same pattern for {Table}_PostSync but is returned as a command rather than
        /// as text.
        /// </summary>
        protected override DBCommand GetPostSyncCommand(SyncSchemaTable table, SyncDeviceType deviceType)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("IF EXISTS (SELECT * FROM sys.procedures WHERE name = N'{0}_PostSync')\r\n", table.TableName);
            sb.AppendFormat("\tEXECUTE [{0}_PostSync]", table.TableName);
            return new DBCommand(sb.ToString());
        }

        private string GetPostSql(SyncSchemaTable table, string operation)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("IF EXISTS (SELECT * FROM sys.procedures WHERE name = N'{0}_SyncOperation')\r\n", table.TableName);
            sb.AppendFormat("\tEXECUTE [{0}_SyncOperation] N'{1}', ", table.TableName, operation);
            int i = 1;
            foreach (var col in table.PrimaryKeyColumns)
            {
                sb.Append("@p" + i.ToString());
                sb.Append(", ");
                i++;
            }

            sb.Remove(sb.Length - 2, 2);
            sb.Append(";");
            return sb.ToString();
        }

        protected override string GetUpdateSql(SyncSchemaTable table, string tableName, bool forTrigger)
        {
            //Description: Process update Sql statement
            string updateSql = string.Empty;
            int i = 1;

            updateSql = "UPDATE [" + table.TableName + "Raw]";

            if (table.NonPrimaryKeyColumns.Any())
            {
                updateSql += " SET ";
                foreach (var col in table.NonPrimaryKeyColumns)
                {
                    updateSql += "[" + col.ColumnName + "] = " + (forTrigger ? "inserted.[" + col.ColumnName + "]" : "@p" + i.ToString()) + ", ";
                    i++;
                }
                updateSql = updateSql.Remove(updateSql.Length - 2, 2);
            }
            if (forTrigger)
            {
                updateSql += " FROM [" + table.TableName + "Raw], inserted";
            }
            // update condition base on Primary Key Column Name
            if (table.PrimaryKeyColumns.Any())
            {
                updateSql += " WHERE ";
                foreach (var col in table.PrimaryKeyColumns)
                {
                    updateSql += "[" + table.TableName + "Raw].[" + col.ColumnName + "] = " + (forTrigger ? "inserted.[" + col.ColumnName + "]" : "@p" + i.ToString()) + " AND ";
                    i++;
                }
                updateSql = updateSql.Remove(updateSql.Length - 5, 5);
            }

            return updateSql;
        }

        protected override string GetDeleteSql(SyncSchemaTable table, string tableName, bool forTrigger)
        {
            //Description: Process Delete Sql statement
            string deleteSql = string.Empty;
            int i = 1;

            deleteSql = "UPDATE [" + table.TableName + "Raw] SET [__Deleted] = GETUTCDATE()";

            deleteSql += " FROM [" + table.TableName + "Raw]";
            if (forTrigger)
            {
                deleteSql += ", deleted";
            }
            // update condition base on Primary Key Column Name
            deleteSql += " WHERE ";
            foreach (var col in table.PrimaryKeyColumns)
            {
                deleteSql += "[" + table.TableName + "Raw].[" + col.ColumnName + "] = " + (forTrigger ? "deleted.[" + col.ColumnName + "]" : "@p" + i.ToString()) + " AND ";
                i++;
            }
            deleteSql = deleteSql.Remove(deleteSql.Length - 5, 5);
            if (forTrigger)
            {
                deleteSql += " AND deleted.[__Deleted] IS NULL";
            }
            else
            {
                deleteSql += " AND [" + table.TableName + "Raw].[__Deleted] IS NULL";
            }
            return deleteSql;
        }

        /// <summary>
        /// Adds one column to {Table}Raw with the mapped type and NULL, so the ALTER works on a
        /// table that already has rows.
        /// </summary>
        protected override DBCommand GetAddColumnCommand(SyncSchemaTable table, SyncSchemaColumn column)
        {
            var sql = "ALTER TABLE [" + table.TableName + "Raw] ADD [" + column.ColumnName + "] ";
            var dataType = GetColumnTypeForType(column);
            return new DBCommand($"{sql}{dataType} NULL ");
        }

        protected override DBCommand GetChangeTrackingAnchorSql(SyncSchemaTable table, Database.EntityStub entity)
        {
            var anchorSql = new StringBuilder("SELECT CAST(ISNULL([Timestamp],0) AS bigint) FROM [" + table.TableName + "_CT] WHERE ");
            var parameters = new List<object>();
            var i = 1;
            foreach (var col in table.PrimaryKeyColumns)
            {
                anchorSql.AppendFormat("[{0}] = @p" + i + " AND ", col.ColumnName);
                parameters.Add(entity[col.ColumnName]);
                i++;
            }

            anchorSql.Remove(anchorSql.Length - 5, 5);

            return new DBCommand(anchorSql.ToString(), parameters.ToArray());
        }

        /// <summary>
        /// Maps a schema column to the SQL type used in CREATE and ALTER statements, and DataType
        /// must be non-null because ToUpper is called on it. TIMESTAMP in any case, and binary with
        /// length 8, become bigint, while DECIMAL becomes decimal(Precision,Scale). Other types get
        /// their length appended, with -1 written as MAX and no suffix when MaxLength is null.
        /// Examples: nvarchar with 50 gives "nvarchar(50)", varbinary with -1 gives
        /// "varbinary(MAX)", and int with no length gives "int".
        /// </summary>
        private string GetColumnTypeForType(SyncSchemaColumn column)
        {
            if (column.DataType.ToUpper() == "TIMESTAMP" || (column.DataType == "binary" && column.MaxLength == 8))
            {
                return "bigint";
            }
            if (column.DataType.ToUpper() == "DECIMAL")
            {
                return $"decimal({column.Precision},{column.Scale})";
            }

            return column.DataType + (column.MaxLength.HasValue ? "(" + (column.MaxLength==-1 ? "MAX" : column.MaxLength.ToString()) + ")" : "");
        }

        public override bool SupportDatabaseUpgrade => true;
    }
}
