/*
 * Defines a sync table with its direction, key format and dashboard placement. CustomerTable adds
 * a customer id and per-customer flags for integration, data editing, auditing, visibility and
 * sharing.
 */
using System;
using Velvobex.Portable.Synchronization;

namespace Velvobex.Portable.Models
{
    public class Table
    {
        public Guid TableId { get; set; }
        public SyncDirection Direction { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string KeyFormat { get; set; }
        public bool ShowOnDashboard { get; set; }
        public int DashboardOrder { get; set; }
        public DashboardSize DashboardSize { get; set; }
        /// <summary>
        /// Returns just the name. A null Name gives an empty string, because string.Format writes
        /// null arguments as empty.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}", Name);
        }
    }

    public class CustomerTable : Table
    {
        public Guid CustomerId { get; set; }
        public bool EnableIntegration { get; set; }
        public string RequiredFields { get; set; }
        public bool EnableDataEdit { get; set; }
        public bool EnableAuditOverride { get; set; }
        public bool EnableAuditGateway { get; set; }
        public bool IsVisible { get; set; }
        public TableSharing EnableSharing { get; set; }
    }
}
