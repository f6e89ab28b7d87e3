/*
 * Configures an exporter tied to a named column and table for one customer, with SortOrder setting
 * its position and Enabled switching it on.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class ColumnExporter
    {
        public Guid ColumnExporterId { get; set; }
        public string ColumnName { get; set; }
        public string TableName { get; set; }
        public Guid CustomerId { get; set; }
        public string ProviderType { get; set; }
        public string ProviderConfiguration { get; set; }
        public bool ExecuteOnGateway { get; set; }
        public int SortOrder { get; set; }
        public bool Enabled { get; set; }

        public ColumnExporter()
        {
        }
    }

    /// <summary>
    /// Adds to the exporter settings the instance that failed, the failure reason and a failure
    /// count.
    /// </summary>
    public class ColumnExporterFailure : ColumnExporter
    {
        public Guid InstanceId { get; set; }
        public string FailureReason { get; set; }
        public int Failures { get; set; }
    }
}
