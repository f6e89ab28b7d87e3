/*
 * Defines the data-contract payloads for preparing a sync. SyncData pairs the run info with one
 * table. SyncTempData adds a filter tree. Each SyncFilter node holds either its own column
 * condition or child filters joined by a group operator. EmitDefaultValue = false leaves null or
 * default members out of the serialized output. That includes an operator whose value equals the
 * enum's default.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Velvobex.Portable.Synchronization
{
    [DataContract(Namespace = "")]
    public class SyncData
    {
        #region Props

        [DataMember(EmitDefaultValue = false)]
        public SyncInfo Info { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public SyncTableData Table { get; set; }

        #endregion
    }

    [DataContract(Namespace = "")]
    public class SyncTempData : SyncData
    {
        #region Props

        [DataMember(EmitDefaultValue = false)]
        public SyncFilter Filters { get; set; }

        #endregion
    }

    [DataContract(Namespace = "")]
    public class SyncFilter
    {
        /// <summary>
        /// Filters is created here so AddOr and AddAnd can append without a null check. An empty
        /// list is still written to the output, because only null is omitted.
        /// </summary>
        public SyncFilter()
        {
            Filters = new List<SyncFilter>();
        }

        [DataMember(EmitDefaultValue = false)]
        public string ColumnName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public SyncFilterOperator Operator { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Value { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public List<SyncFilter> Filters { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public SyncFilterGroupOperator GroupOperator { get; set; }

        /// <summary>
        /// Returns the new child so the caller can set its condition with AddFilter or nest further
        /// groups under it.
        /// </summary>
        public SyncFilter AddOr()
        {
            var f = new SyncFilter();
            f.GroupOperator = SyncFilterGroupOperator.Or;
            Filters.Add(f);
            return f;
        }

        public SyncFilter AddAnd()
        {
            var f = new SyncFilter();
            f.GroupOperator = SyncFilterGroupOperator.And;
            Filters.Add(f);
            return f;
        }

        /// <summary>
        /// Sets this node's own condition instead of adding a child, so calling it twice on the
        /// same node keeps only the last condition.
        /// </summary>
        public void AddFilter(string columnName, SyncFilterOperator op, string value)
        {
            ColumnName = columnName;
            Operator = op;
            Value = value;
        }
    }
}
