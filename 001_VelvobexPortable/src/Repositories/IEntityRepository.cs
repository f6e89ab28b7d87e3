/*
 * Declares the contract for building table queries, including per-user and temporary-key variants,
 * for processing and exporting child collections of a parent entity, for writing export-log
 * entries, and for producing SQL scope fragments. The scope methods take column names as strings
 * and return SQL text rather than a query object.
 */
using System;
using Velvobex.Portable.Database;
using Velvobex.Portable.Query;

namespace Velvobex.Portable.Repositories
{
    public interface IEntityRepository
    {
        DBSelectQuery GetTempQueryForTable(string tempKey, string tableName);
        DBSelectQuery GetQueryForTable(string tableName);
        DBSelectQuery GetQueryForUser(string tableName);
        DBSelectQuery SetQueryForUser(DBSelectQuery query, string tableName);
        DBSelectQuery GetQueryForUser(Guid userId, string tableName);
        DBSelectQuery GetWebQueryForUser(Guid userId, string tableName);
        void ProcessCollection(Entity parent, string childTableName, string childReferenceField);
        /// <summary>
        /// The optional arguments default to no skip, no log entry and an empty Guid gateway, so a
        /// plain call passes only the parent, the child table and the reference field.
        /// </summary>
        void ExportCollection(Entity parent, string childTableName, string childReferenceField, bool skipSend = false, bool addExportLog = false, Guid gatewayId = default(Guid));
        /// <summary>
        /// The three overloads extend the same table, object id and data triple, adding first a key
        /// and then an explicit id.
        /// </summary>
        void AddExportLogEntry(string tableName, Guid objectId, string data);
        void AddExportLogEntry(string tableName, Guid objectId, string data, string key);
        void AddExportLogEntry(string tableName, Guid objectId, string data, string key, Guid id);
        string GetUserScopeSql(string currentUserIdColumn, string recordGroupIdColumn, string recordUserIdColumn, string recordCustomerIdColumn);
        string GetGroupScopeSql(string currentUserIdColumn, string recordGroupIdColumn, string recordCustomerIdColumn);
        string GetUserScopeForSurveyHeadersSql(string currentUserId, string surveyTemplateGroupIdColumn, string surveyHeaderUserIdColumn, string surveyTemplateCustomerIdColumn, string customerId);
    }
}
