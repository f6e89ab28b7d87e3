using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Velvobex.Portable.Database;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Query;


namespace Velvobex.Portable.Synchronization.Processors
{
    /// <summary>
    /// Base implementation of ISyncColumnProcessor
    /// </summary>
    public abstract class BaseSyncColumnProcessor : ISyncColumnProcessor
    {
        /// <summary>
        /// Constructor for Base Processor
        /// </summary>
        /// <param name="table"></param>
        /// <param name="column"></param>
        protected BaseSyncColumnProcessor(SyncSchemaTable table, SyncSchemaColumn column)
        {
            this.Table = table;
            this.Column = column;
        }

        /// <summary>
        /// Table which the processor is registered for.
        /// </summary>
        public SyncSchemaTable Table { get; }

        /// <summary>
        /// Column which the processor is registered for.
        /// </summary>
        public SyncSchemaColumn Column { get; }

        /// <summary>
        /// Process the entity from the client
        /// </summary>
        /// <param name="connection">Entity Connection</param>
        /// <param name="sourceEntity">Source Entity</param>
        /// <param name="tags">tags from client</param>
        /// <param name="customerId">CustomerId of client</param>
        public abstract void ProcessEntityFromSource(IEntityConnection connection, EntityStub sourceEntity, Dictionary<string, string> tags, Guid customerId);

        /// <summary>
        /// Process the entity from the server ready for the client
        /// </summary>
        /// <param name="connection">Entity Connection</param>
        /// <param name="serverEntity">Server Entity</param>
        /// <param name="customerId">CustomerId of server</param>
        public abstract void ProcessEntityForClient(IEntityConnection connection, EntityStub serverEntity, Guid customerId);

        /// <summary>
        /// Process the entity from the client ready for the server
        /// </summary>
        /// <param name="connection">Entity Connection</param>
        /// <param name="clientEntity">Client Entity</param>
        public abstract void ProcessEntityForServer(IEntityConnection connection, EntityStub clientEntity);

        /// <summary>
        /// Meta columns are sent with the entity such as these __LocalStatus, __ClientLocalChangeCheckSum.  Pretty much anything with an __ in front.
        /// You have access to that data through an instance of EntityStub.  If you need to client deleted entity to have any additional meta columns
        /// added in later, use this to add the noted additional column names to the array.s
        /// </summary>
        /// <param name="exclusions">Additional column exclusions based upon your added or removed meta columns.</param>
        public virtual void AddChangedColumnExclusions(List<string> exclusions) { }

        /// <summary>
        /// Better way to get the applicable entity.  This just gets it as an EntityStub with tnhe columns given, 
        /// and the values of the column based upon the table primayr key(s).
        /// </summary>
        /// <param name="entityConnection">The current entity connection in the transaction.</param>
        /// <param name="table">The sync table of the table you're currently processing.  Used to determine the primary key(s) when doing your query.</param>
        /// <param name="entity">The data entity representing the record from the table which contains the values to match the primary key against.</param>
        /// <param name="columns">Columns to query" for</param>
        /// <returns></returns>
        protected EntityStub GetEntity(IEntityConnection entityConnection, SyncSchemaTable table, EntityStub entity, params string[] columns)
        {
            // Table and column names go into the text in brackets, and only the key values are
            // passed as parameters.
            var cmdSql = new StringBuilder();

            cmdSql.Append("SELECT ");

            foreach (var c in columns)
            {
                // Each column is qualified with the table name, so it stays unambiguous once
                // AdditionalSyncFilterJoins brings in other tables.
                cmdSql.AppendFormat("[{0}].[{1}], ", table.TableName, c);
            }

            // Strips the comma and space left after the last column. Callers must pass at least
            // one column.
            cmdSql = cmdSql.Remove(cmdSql.Length - 2, 2);

            cmdSql.AppendFormat(" FROM [{0}]", table.TableName);

            if (!string.IsNullOrWhiteSpace(table.AdditionalSyncFilterJoins))
                cmdSql.AppendFormat(" {0}", table.AdditionalSyncFilterJoins);

            // WHERE 1=1 lets every key condition start with AND, and keeps the statement valid
            // when the table has no primary key columns.
            cmdSql.AppendFormat(" WHERE 1=1");

            var parameters = new List<DBParameter>();

            if (table.PrimaryKeyColumns.Any())
            {
                // Parameters are numbered from 1 per key column. For example, a two-column key
                // gives @p1 and @p2, bound to the entity's values for those columns.
                var index = 1;

                foreach (var pk in table.PrimaryKeyColumns)
                {
                    cmdSql.AppendFormat(" AND [{0}] = @p{1}", pk.ColumnName, index);

                    parameters.Add(new DBParameter() { DbType = pk.DbType, Direction = ParameterDirection.Input, ParameterName = "p" + index, Value = entity[pk.ColumnName] });

                    index++;
                }
            }

            // Only the first matching row is used, and the result is null when no row matches.
            var retValue = entityConnection.ExecuteEntities<EntityStub>(new DBCommand(cmdSql.ToString(), parameters)).FirstOrDefault();

            return retValue;
        }

    }
}
