/*
 * Records one audited change to a stored object as plain settable properties with no logic; old
 * and new values are kept as strings, with separate flags for binary old and new values.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class AuditEntry
    {
        public Guid AuditId { get; set; }

        public Guid CustomerId { get; set; }

        public Guid ObjectId { get; set; }

        public Guid UserId { get; set; }

        public string UserFullName { get; set; }

        public string TableName { get; set; }

        public string ColumnName { get; set; }

        public DateTime AuditDateUtc { get; set; }

        public string OldValue { get; set; }

        public string NewValue { get; set; }

        public bool HasOldBinaryValue { get; set; }

        public bool HasNewBinaryValue { get; set; }

        public AuditEntryEventType EventType { get; set; }
    }
}
