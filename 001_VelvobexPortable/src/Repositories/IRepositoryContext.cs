/*
 * Declares how queries and entities are narrowed to the current customer and user, and exposes
 * those ids plus database-kind and background-run checks.
 */
using System;
using Velvobex.Portable.Database;
using Velvobex.Portable.Query;

namespace Velvobex.Portable.Repositories
{
    public interface IRepositoryContext
    {
        /// <summary>
        /// TryApply takes nullable customer and user ids explicitly, whereas Apply takes only the
        /// table name.
        /// </summary>
        DBSelectQuery TryApply(DBSelectQuery query, string tableName, Guid? customerId, Guid? userId);
        DBSelectQuery Apply(DBSelectQuery query, string tableName);
        DBSelectQuery ApplyCustomerOnly(DBSelectQuery query, string tableName, Guid? customerId = null);
        void Apply(EntityStub entity);
        Guid GetUserId();
        Guid GetCustomerId();
        bool CustomerIdRequired();
        bool IsSqlServer();
        Guid TranslationGroupId();
        bool CanRunInBackground();
    }
}
