/*
 * Describes one column of a table definition: its data type, length and precision, key and index
 * settings, an optional reference to another table, and the conflict rule used by synchronisation.
 */
using System;
using Velvobex.Portable.Synchronization;

namespace Velvobex.Portable.Models
{
    public class Column
    {
        public Guid ColumnId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string DefaultValue { get; set; }

        public string DataType { get; set; }

        public int? Length { get; set; }

        public int? Precision { get; set; }

        public Guid TableId { get; set; }

        public Guid? ReferenceTableId { get; set; }

        public bool IsKey { get; set; }

        public bool IsDefaultValueExpression { get; set; }

        public bool IsIndexed { get; set; }

        public SyncConflictRule ConflictRule { get; set; }

        public ColumnRelationship Relationship { get; set; }

        public bool AuditOnCreation { get; set; }

        public override string ToString()
        {
            // Returns only the column name, and a null Name gives an empty string rather than an
            // exception.
            return string.Format("{0}", Name);
        }
    }
}
