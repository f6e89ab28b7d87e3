/*
 * Builds query objects and raw SQL fragments that limit table reads to what the current user and
 * device may see. It also stamps the child rows of an entity as processed or exported for
 * synchronization. Table queries take their column lists from the schema service, and the user
 * filters test the bookkeeping columns __User, __Group, __Processed, __ProcessedDate and __Export.
 * ProcessCollection and ExportCollection both run one routine: it stamps a gateway id on the
 * children, cascades the stamp to dependent image and survey tables, can write export log rows,
 * and for exports starts a sync of every touched table. The device identifier is read once and
 * kept in a static field shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Velvobex.Portable.Database;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;

namespace Velvobex.Portable.Model.Repositories
{
    public class EntityRepository : IEntityRepository
    {
        private readonly ISchemaService _schemaService;
        private readonly IDeviceService _deviceService;
        private readonly IRepositoryContext _context;
        /// <summary>
        /// Static, so one value serves every instance; it is filled on the first read of
        /// DeviceIdentifier and nothing in this class clears it, so later device changes are not
        /// seen.
        /// </summary>
        private static Guid? _deviceIdentifier;

        public EntityRepository(ISchemaService schemaService, IDeviceService deviceService, IRepositoryContext context)
        {
            _schemaService = schemaService;
            _deviceService = deviceService;
            _context = context;
        }
        /// <summary>
        /// Unlike GetQueryForTable, this selects every schema column including custom ones, and it
        /// keeps only the rows whose __TempKey equals tempKey.
        /// </summary>
        public DBSelectQuery GetTempQueryForTable(string tempKey, string tableName)
        {
            var table = _schemaService.GetSchema().GetTable(tableName);
            // An unknown table name fails fast with InvalidOperationException instead of producing
            // a query with no fields.
            if (table == null)
            {
                throw new InvalidOperationException("Cannot find table " + tableName);
            }

            var query = DBQuery.SelectTableFields(tableName, table.Columns.Select(s => s.ColumnName).ToArray());
            query.From(tableName);
            query.Where(DBField.Field(tableName, "__TempKey"), Compare.EqualTo, DBParam.ParamWithValue(tempKey));
            return query;
        }
        public DBSelectQuery GetQueryForTable(string tableName)
        {
            var table = _schemaService.GetSchema().GetTable(tableName);
            if (table == null)
            {
                throw new InvalidOperationException("Cannot find table " + tableName);
            }

            // Columns flagged IsCustom are left out, and no row filter is added here; callers such
            // as GetQueryForUser add filtering afterwards.
            var query = DBQuery.SelectTableFields(tableName, table.Columns.Where(c => !c.IsCustom).Select(s => s.ColumnName).ToArray());
            query.From(tableName);
            return query;
        }
        /// <summary>
        /// Uses the user id supplied by the repository context.
        /// </summary>
        public DBSelectQuery GetQueryForUser(string tableName)
        {
            return GetQueryForUser(_context.GetUserId(), tableName);
        }
        public DBSelectQuery GetQueryForUser(Guid userId, string tableName)
        {
            var query = GetQueryForTable(tableName);
            return SetQueryForUserInternal(query, tableName, userId);
        }
        /// <summary>
        /// A row matches when __User equals userId, or __Group is one of the groups listed for the
        /// user in velvobex_UserGroupUser, or both __User and __Group are null. Unowned rows are
        /// therefore visible to everyone. The single-element Any and All wrappers do not change the
        /// meaning.
        /// </summary>
        public DBComparison GetWebWhereQueryForUser(Guid userId, string tableName)
        {
            return DBComparison.Any(new DBComparison[]
            {
                DBComparison.Any(
                    DBComparison.Any(new DBComparison[]
                    {
                        DBComparison.All(
                            DBComparison.Compare(DBField.Field(tableName, "__User"), Compare.EqualTo,
                                DBParam.ParamWithValue(userId))),

                        DBComparison.Compare(DBField.Field(tableName, "__Group"), Compare.In,
                            DBQuery.Select()
                                .Field("velvobex_UserGroupUser", "UserGroupId")
                                .From("velvobex_UserGroupUser")
                                .Where(DBField.Field("velvobex_UserGroupUser", "UserId"), Compare.EqualTo,
                                    DBParam.ParamWithValue(userId)))
                    }),

                DBComparison.All(DBComparison.Compare(DBField.Field(tableName, "__User"), Compare.Is,
                    DBParam.ParamWithValue(null)),
                    DBComparison.Compare(DBField.Field(tableName, "__Group"), Compare.Is, DBParam.ParamWithValue(null))))
            });
        }

        /// <summary>
        /// No field list is given, so every column is selected; only the web ownership filter
        /// limits the rows.
        /// </summary>
        public DBSelectQuery GetWebQueryForUser(Guid userId, string tableName)
        {
            var query = DBQuery.Select().From(tableName);
            query.WhereAny(GetWebWhereQueryForUser(userId, tableName));
            return query;
        }
        
        /// <summary>
        /// Mutates the query passed in and returns that same object, filtered for the context's
        /// current user.
        /// </summary>
        public DBSelectQuery SetQueryForUser(DBSelectQuery query, string tableName)
        {
            return SetQueryForUserInternal(query, tableName, _context.GetUserId());
        }
        private DBSelectQuery SetQueryForUserInternal(DBSelectQuery query, string tableName, Guid userId)
        {
            // A row passes if any one of three conditions holds. First, IsNull(__User, userId)
            // equals userId and __Processed is null; a null __User is replaced by userId, so
            // unowned unprocessed rows pass for every user. Second, __Processed equals this
            // device's identifier and __ProcessedDate is null. Third, __Export equals this
            // device's identifier.
            query.WhereAny(new DBComparison[]
            {
                DBComparison.All(DBComparison.Compare(DBFunction.IsNull(DBField.Field(tableName, "__User"),
                    DBParam.ParamWithValue(userId)),
                    Compare.EqualTo, DBParam.ParamWithValue(userId)),
                    DBComparison.Compare(DBField.Field(tableName, "__Processed"), Compare.Is, DBConst.Null())
                ),
                DBComparison.All(DBComparison.Compare(DBField.Field(tableName, "__Processed"), Compare.EqualTo,
                    DBParam.ParamWithValue(DeviceIdentifier)),
                    DBComparison.Compare(DBField.Field(tableName, "__ProcessedDate"), Compare.Is, DBConst.Null())),
                DBComparison.Compare(DBField.Field(tableName, "__Export"), Compare.EqualTo,
                    DBParam.ParamWithValue(DeviceIdentifier))
            });
            return query;
        }
        /// <summary>
        /// Calls the device service only on the first read; every later read across all instances
        /// returns the stored value.
        /// </summary>
        private Guid DeviceIdentifier
        {
            get
            {
                if (!_deviceIdentifier.HasValue)
                {
                    _deviceIdentifier = _deviceService.GetDeviceInfo().Identifier;
                }
                return _deviceIdentifier.Value;
            }
        }

        /// <summary>
        /// No gateway id is passed, so the children's __Processed is set to Guid.Empty. The process
        /// path never starts a synchronization.
        /// </summary>
        public void ProcessCollection(Entity parent, string childTableName, string childReferenceField)
        {
            InternalProcessCollection(parent, childTableName, childReferenceField, true);
        }
        /// <summary>
        /// Stamps __Export with gatewayId, which is Guid.Empty by default. skipSend suppresses the
        /// sync start, and addExportLog adds one ExportLog row per child.
        /// </summary>
        public void ExportCollection(Entity parent, string childTableName, string childReferenceField, bool skipSend = false, bool addExportLog = false, Guid gatewayId = default(Guid))
        {
            InternalProcessCollection(parent, childTableName, childReferenceField, false, skipSend, addExportLog, gatewayId);
        }

        public string GetUserScopeForSurveyHeadersSql(string currentUserId, string surveyTemplateGroupIdColumn, string surveyHeaderUserIdColumn, string surveyTemplateCustomerIdColumn, string customerId)
        {
            // Returns SQL text, not a comparison object. Every argument is pasted in verbatim, so
            // callers pass column expressions or ready-made SQL literals. A row matches when the
            // template customer equals customerId and either the header's user is the current
            // user, or both of these hold: the current user belongs to the template's group (as
            // listed in velvobex_view_UserGroup), and one of the current user's groups has
            // visibility of a group containing the header's user.
            return $@"
            (
                {surveyTemplateCustomerIdColumn} = {customerId}
                and (                    
                    ({currentUserId} = {surveyHeaderUserIdColumn})
                    or 
                    (
                        exists (
                            select 1
                            from [velvobex_UserGroupUser] scope_ugu
                                INNER JOIN [velvobex_view_UserGroup] scope_ug ON scope_ug.[UserGroupId] = scope_ugu.[UserGroupId]
                            where scope_ugu.[UserId] = {currentUserId} AND scope_ug.[UserGroupId] = {surveyTemplateGroupIdColumn}
                        ) 
                        and 
                        exists (
                            select 1
                            from  [velvobex_UserGroupUser] scope2_ugu
                                inner join velvobex_UserGroupVisibility scope2_ugv on scope2_ugv.UserGroupId = scope2_ugu.UserGroupId
                                inner join velvobex_UserGroup scope2_g on scope2_g.UserGroupId = scope2_ugv.VisibleUserGroupId
                                inner join velvobex_UserGroupUser scope2_ug on scope2_ug.UserGroupId = scope2_g.UserGroupId
                                inner join velvobex_view_UserGroup scope2_ag on scope2_ag.UserGroupId = scope2_ug.UserGroupId
                            where 
                                scope2_ugu.UserId = {currentUserId} and
                                scope2_ug.UserId = {surveyHeaderUserIdColumn}
                        )
                    )
                )
            )";
        }

            public string GetUserScopeSql(string currentUserIdColumn, string recordGroupIdColumn, string recordUserIdColumn, string recordCustomerIdColumn)
        {
            // The EXISTS is true when the current user exists and has the record's customer, or
            // the record has no customer. The record must also be owned by that user, belong to
            // one of the user's groups, or have neither a user nor a group. The left join keeps
            // users with no group memberships, so user-owned and unowned records still match for
            // them.
            return $@"
            exists (
	            select 1 
                from 
                    velvobex_User scope_u
                    left join velvobex_UserGroupUser scope_ug on scope_ug.UserId = scope_u.UserId
                where
                    scope_u.UserId = {currentUserIdColumn}
                    and (
                        {recordCustomerIdColumn} is null
                        or scope_u.CustomerId = {recordCustomerIdColumn}
                    )
                    and (
                        {recordUserIdColumn} = {currentUserIdColumn}
                        or {recordGroupIdColumn} = scope_ug.UserGroupId
                        or ({recordGroupIdColumn} is null and {recordUserIdColumn} is null)
                    )
            )";
        }

        public string GetGroupScopeSql(string currentUserIdColumn, string recordGroupIdColumn, string recordCustomerIdColumn)
        {
            // Same shape as GetUserScopeSql without the user-ownership branch. Records match when
            // their group is one of the user's groups or they have no group.
            return $@"
            exists (
	            select 1 
                from 
                    velvobex_User scope_u
                    left join velvobex_UserGroupUser scope_ug on scope_ug.UserId = scope_u.UserId
                where
                    scope_u.UserId = {currentUserIdColumn}
                    and (
                        {recordCustomerIdColumn} is null
                        or scope_u.CustomerId = {recordCustomerIdColumn}
                    )
                    and (
                        {recordGroupIdColumn} = scope_ug.UserGroupId
                        or ({recordGroupIdColumn} is null)
                    )
            )";
        }

        private void InternalProcessCollection(Entity entity, string tableName, string column, bool process, bool skipSend = false, bool addExportLog = false, Guid gatewayId = default(Guid))
        {
            // The process flag only chooses which bookkeeping column receives gatewayId; every
            // cascade below writes to that same column.
            var setField = process ? "__Processed" : "__Export";

            DBUpdateQuery childrenQuery;

            // Both branches build the same UPDATE limited to the entity's children; only the
            // export branch can add the ActionIcon assignment.
            if (process)
                childrenQuery =
                    DBQuery.Update(tableName).Set(setField, DBParam.ParamWithValue(gatewayId))
                        .Where(entity.GetChildrenIdQuery(tableName, column));
            else
            {
                childrenQuery = DBQuery.Update(tableName)
                    .Set(setField,DBParam.ParamWithValue(gatewayId))
                    .Where(entity.GetChildrenIdQuery(tableName, column));

                // Only an export of ImagesStore itself gets this extra assignment. Images cascaded
                // from Asset, Expense or SurveyCorrectiveAction below keep their ActionIcon.
                if (tableName == "ImagesStore")
                {
                    // when exporting reset image cache control..
                    // since not processed doesn't change change cache control...
                    childrenQuery.AndSet("ActionIcon",
                            DBParam.ParamWithValue(Convert.ToChar(0xf023).ToString()));
                }
            }

            // Collects the tables that the sync engine is asked to synchronize; it always starts
            // with the child table itself.
            var updatedTables = new List<string>(new string[] {tableName});
            {
                // Subquery of the child Ids, used as the IN filter for the cascades. It filters by
                // parent reference, not by the stamped column, so the first UPDATE does not change
                // which rows it returns.
                var children =
                    DBQuery.Select(DBField.Field(tableName, "Id"))
                        .From(tableName)
                        .Where(entity.GetChildrenIdQuery(tableName, column));

                // The connection comes from the static container, not from the constructor. All
                // statements run on it, and it is disposed before any sync starts.
                using (var connection = Bootstrapper.Container.Resolve<IDatabaseFactory>().GetConnection())
                {
                    // update all children
                    connection.Execute(childrenQuery);

                    if (tableName == "Asset" ||
                        tableName == "Expense" ||
                        tableName == "SurveyCorrectiveAction")
                    {
                        // update images if normal survey
                        connection.Execute(DBQuery.Update("ImagesStore")
                            .Set(setField, DBParam.ParamWithValue(gatewayId))
                            .Where(DBComparison.Compare(
                                DBField.Field("ImagesStore", "TableName"), Compare.EqualTo,
                                DBParam.ParamWithValue(tableName))
                            ).AndWhere(DBComparison.Compare(
                                DBField.Field("ImagesStore", "PictureId"), Compare.In, children)));

                        updatedTables.Add("ImagesStore");
                    }

                    // Exporting or processing survey headers also stamps their answers and answer
                    // pictures, both matched by SurveyHeaderId.
                    if (tableName == "SurveyHeader")
                    {
                        // update answers
                        connection.Execute(DBQuery.Update("SurveyAnswer")
                            .Set(setField, DBParam.ParamWithValue(gatewayId))
                            .Where(
                                DBComparison.Compare(
                                    DBField.Field("SurveyAnswer", "SurveyHeaderId"), Compare.In, children)));

                        // update answer pictures
                        connection.Execute(DBQuery.Update("SurveyAnswerPicture")
                            .Set(setField, DBParam.ParamWithValue(gatewayId))
                            .Where(
                                DBComparison.Compare(
                                    DBField.Field("SurveyAnswerPicture", "SurveyHeaderId"), Compare.In,
                                    children)));

                        updatedTables.Add("SurveyAnswer");
                        updatedTables.Add("SurveyAnswerPicture");
                    }

                    // When answers are the children, only their pictures cascade, matched by
                    // SurveyAnswerId.
                    if (tableName == "SurveyAnswer")
                    {
                        // update answer pictures
                        connection.Execute(DBQuery.Update("SurveyAnswerPicture")
                            .Set(setField, DBParam.ParamWithValue(gatewayId))
                            .Where(
                                DBComparison.Compare(
                                    DBField.Field("SurveyAnswerPicture", "SurveyAnswerId"), Compare.In,
                                    children)));

                        updatedTables.Add("SurveyAnswerPicture");
                    }
                    if (addExportLog)
                    {
                        // INSERT…SELECT writes one ExportLog row per child with __Processed set to
                        // Guid.Empty and __User and __InsertId both set to the current user.
                        // Unlike AddExportLogEntry, it fills no Data or __Key.
                        connection.Execute(DBQuery.InsertInto("ExportLog")
                            .Fields("TableName", "ObjectId", "__Processed", "Created", "__User", "__InsertId",
                                "__CustomerId")
                            .Select(DBQuery.Select(DBParam.ParamWithValue(DbType.String, tableName),
                                    DBField.Field(tableName, "Id").As("ObjectId"),
                                    DBParam.ParamWithValue(Guid.Empty),
                                    DBParam.ParamWithValue(DateTimeOffset.Now),
                                    DBParam.ParamWithValue(_context.GetUserId()),
                                    DBParam.ParamWithValue(_context.GetUserId()),
                                    DBParam.ParamWithValue(_context.GetCustomerId()))
                                .From(tableName)
                                .Where(entity.GetChildrenIdQuery(tableName, column))));

                    }
                }

                // Example: exporting SurveyHeader without skipSend passes SurveyHeader,
                // SurveyAnswer and SurveyAnswerPicture to BeginSynchronize.
                if (!process && !skipSend)
                {
                    Bootstrapper.Container.Resolve<ISyncEngine>().BeginSynchronize(updatedTables.ToArray());
                }
            }
        }
        public void AddExportLogEntry(string tableName, Guid objectId, string data)
        {
            // Chains to the fuller overloads with a null key and then Guid.Empty as the id.
            this.AddExportLogEntry(tableName, objectId, data, null);
        }

        public void AddExportLogEntry(string tableName, Guid objectId, string data, string key)
        {
            this.AddExportLogEntry(tableName, objectId, data, key, Guid.Empty);
        }

        public void AddExportLogEntry(string tableName, Guid objectId, string data, string key, Guid id)
        {
            // Builds and saves a single ExportLog entity with the script engine and events turned
            // off. id is handed to Processed, the context's Apply runs after all fields are set,
            // and Save comes last.
            var logEntity = new Entity("ExportLog");
            logEntity.UseScriptEngine = false;
            logEntity.DisableEvents = true;
            logEntity["TableName"] = tableName;
            logEntity["ObjectId"] = objectId;
            logEntity["Created"] = DateTimeOffset.Now;
            logEntity["Data"] = data;
            logEntity.Processed(id);
            logEntity["__User"] = _context.GetUserId();
            logEntity["__Key"] = key;
            _context.Apply(logEntity);
            logEntity.Save();
        }
    }
}
