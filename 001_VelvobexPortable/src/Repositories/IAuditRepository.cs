/*
 * Declares a single audit write. It takes a customer, an optional user, the event type, table,
 * column, instance id and new value, with oldValue defaulting to null.
 */
using System;
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Repositories
{
    public interface IAuditRepository
    {
        void WriteAudit(Guid customerId, Guid? userId, AuditEntryEventType eventType, string tableName, string columnName, Guid instanceId, string newValue, string oldValue = null);
    }
}
