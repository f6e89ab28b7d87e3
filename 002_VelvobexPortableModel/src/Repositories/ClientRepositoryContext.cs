/*
 * Implements the repository context as a pass-through. Each query-filtering method returns its
 * query unchanged and entity stamping does nothing, so no customer or user scoping is added. Only
 * GetUserId reads live state; the other members return fixed values or throw.
 */
using System;
using Velvobex.Portable.Database;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;

namespace Velvobex.Portable.Model.Repositories
{
    public class ClientRepositoryContext : IRepositoryContext
    {
        private readonly ISecurityService _securityService;

        public ClientRepositoryContext(ISecurityService securityService)
        {
            _securityService = securityService;
        }

        public DBSelectQuery TryApply(DBSelectQuery query, string tableName, Guid? customerId, Guid? userId)
        {
            return query;
        }

        public DBSelectQuery Apply(DBSelectQuery query, string tableName)
        {
            return query;
        }

        public DBSelectQuery ApplyCustomerOnly(DBSelectQuery query, string tableName, Guid? customerId = null)
        {
            return query;
        }

        public void Apply(EntityStub entity)
        {
        }

        public Guid GetUserId()
        {
            // Reads CurrentUser on each call, so the result follows whichever user the security
            // service holds at that moment.
            return _securityService.CurrentUser.UserId;
        }

        public Guid GetCustomerId()
        {
            return Guid.Empty;
        }

        public bool CustomerIdRequired()
        {
            return false;
        }

        public bool IsSqlServer()
        {
            return false;
        }

        public Guid TranslationGroupId()
        {
            // Any caller asking this context for a translation group gets NotSupportedException.
            throw new NotSupportedException();
        }

        public bool CanRunInBackground()
        {
            return true;
        }
    }
}
