/*
 * Plain request and result shapes for paged, sorted, filtered and grouped queries. A request
 * carries the page, the page size and lists of sort, filter and group descriptors, and a result
 * pairs the request with its data and a total count.
 */
using System;
using System.Collections.Generic;
using Velvobex.Portable.Query;

namespace Velvobex.Portable.Database
{
    public class EntityDataSourceRequest
    {
        public int Page { get; set; }
        public int PageSize { get; set; }
        public IList<SortDescriptor> Sorts { get; set; }
        public IList<IFilterDescriptor> Filters { get; set; }
        public IList<GroupDescriptor> Groups { get; set; }

        /// <summary>
        /// Page starts at 1 and the three lists start empty, so callers can add to them without
        /// null checks; PageSize stays 0 unless it is set.
        /// </summary>
        public EntityDataSourceRequest()
        {
            Page = 1;
            Sorts = new List<SortDescriptor>();
            Filters = new List<IFilterDescriptor>();
            Groups = new List<GroupDescriptor>();
        }
    }

    public class FilterDescriptor : IFilterDescriptor
    {
        public object ConvertedValue { get; set; }
        public string Member { get; set; }
        public FilterOperator Operator { get; set; }
        public object Value { get; set; }

        public FilterDescriptor()
            : this(string.Empty, FilterOperator.IsEqualTo, null)
        {
        }

        /// <summary>
        /// ConvertedValue starts as the raw value. The parameterless form gives an empty member,
        /// IsEqualTo and a null value.
        /// </summary>
        public FilterDescriptor(string member, FilterOperator filterOperator, object filterValue)
        {
            this.Member = member;
            this.Operator = filterOperator;
            this.Value = filterValue;
            this.ConvertedValue = filterValue;
        }
    }

    /// <summary>
    /// Groups child filters under one logical operator. The child list is created once and exposed
    /// without a setter, so callers fill it in place.
    /// </summary>
    public class CompositeFilterDescriptor : IFilterDescriptor
    {
        private List<IFilterDescriptor> filterDescriptors;

        public FilterCompositionLogicalOperator LogicalOperator { get; set; }

        public List<IFilterDescriptor> FilterDescriptors
        {
            get
            {
                return this.filterDescriptors;
            }
        }

        public CompositeFilterDescriptor()
        {
            this.filterDescriptors = new List<IFilterDescriptor>();
        }
    }

    public class SortDescriptor
    {
        public string Member { get; set; }

        public ListSortDirection SortDirection { get; set; }

        public SortDescriptor()
            : this(null, ListSortDirection.Ascending)
        {
        }

        public SortDescriptor(string member, ListSortDirection order)
        {
            this.Member = member;
            this.SortDirection = order;
        }
    }
    public class GroupDescriptor : SortDescriptor
    {
        private object displayContent;

        public Type MemberType { get; set; }

        /// <summary>
        /// Falls back to Member until display content is set, so a group shows its member name by
        /// default.
        /// </summary>
        public object DisplayContent
        {
            get
            {
                return displayContent == null ? (object)Member : displayContent;
            }
            set
            {
                displayContent = value;
            }
        }
    }

    public class EntityDataSourceResult
    {
        public EntityDataSourceRequest Request { get; set; }
        public System.Collections.IEnumerable Data { get; set; }
        public int Total { get; set; }
    }
}
