/*
 * Holds a grid's paging, sort and filter request as strings and converts it to an
 * EntityDataSourceRequest. Filter strings such as "eq" or "contains" map to FilterOperator values,
 * "and" and "or" map to the logical operators, and a sort direction of "asc" gives ascending
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace Velvobex.Portable.Database
{
    public class GridRequest
    {
        public int Page { get; set; }

        public int PageSize { get; set; }

        public GridRequestSort[] Sort { get; set; }

        public GridRequestFilters Filter { get; set; }

        public GridRequest()
        {
            this.Page = 1;
        }

        /// <summary>
        /// Page and PageSize are copied as they are. Only the children of the root Filter are
        /// converted; the root's own Field, Operator and Value are not read.
        /// </summary>
        public EntityDataSourceRequest ToEntityDataSourceRequest()
        {
            var request = new EntityDataSourceRequest();
            request.Page = this.Page;
            request.PageSize = this.PageSize;
            if (this.Filter != null)
            {
                foreach ( var filter in this.Filter.Filters)
                {
                    IFilterDescriptor filterToAdd = null;
                    // A filter with no children becomes a simple filter. A filter with children
                    // becomes a composite filter, and its Operator (or, if empty, Logic) holds "and" or
                    // "or". Nesting is read only one level deep.
                    if (filter.Filters.Count == 0)
                    {
                        filterToAdd = new FilterDescriptor(filter.Field, this.GetOperatorForString(filter.Operator), filter.Value);
                    }
                    else
                    {
                        var logicalFilter = new CompositeFilterDescriptor();
                        // Operator is checked first, then Logic. If both are blank, the composite
                        // keeps the enum's default LogicalOperator.
                        var logicalOperator = string.IsNullOrWhiteSpace(filter.Operator) ? filter.Logic : filter.Operator;
                        if (!string.IsNullOrWhiteSpace(logicalOperator))
                        {
                            logicalFilter.LogicalOperator = this.GetLogicalOperatorForString(logicalOperator);
                        }

                        foreach (var subFilter in filter.Filters)
                        {
                            logicalFilter.FilterDescriptors.Add(new FilterDescriptor(subFilter.Field, this.GetOperatorForString(subFilter.Operator), subFilter.Value));
                        }
                        filterToAdd = logicalFilter;
                    }
                    request.Filters.Add(filterToAdd);
                }
            }

            if (this.Sort != null)
            {
                // Only the exact string "asc" sorts ascending; "desc", null or any other value
                // sorts descending. The default list of sorts is replaced by an array.
                request.Sorts = this.Sort.Select(s => new SortDescriptor(s.Field, s.Dir == "asc" ? ListSortDirection.Ascending : ListSortDirection.Descending)).ToArray();
            }

            return request;
        }

        /// <summary>
        /// Throws NotImplementedException for any value other than lowercase "and" or "or", which
        /// stops the whole conversion.
        /// </summary>
        private FilterCompositionLogicalOperator GetLogicalOperatorForString(string op)
        {
            switch (op)
            {
                case "and":
                    return FilterCompositionLogicalOperator.And;
                case "or":
                    return FilterCompositionLogicalOperator.Or;
                default:
                    throw new NotImplementedException("No operator for " + op);
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive. An unknown, differently cased or null operator
        /// falls back to IsEqualTo; for example, "gt" becomes IsEqualTo.
        /// </summary>
        private FilterOperator GetOperatorForString(string op)
        {
            switch(op)
            {
                case "eq":
                    return FilterOperator.IsEqualTo;
                case "startswith":
                    return FilterOperator.StartsWith;
                case "endswith":
                    return FilterOperator.EndsWith;
                case "contains":
                    return FilterOperator.Contains;
                case "doesnotcontain":
                    return FilterOperator.DoesNotContain;
                default:
                    return FilterOperator.IsEqualTo;
            }
        }
    }

    public class GridRequestSort
    {
        public string Field { get; set; }
        public string Dir { get; set; }

        public GridRequestSort()
        {

        }
    }

    /// <summary>
    /// One node of a grid filter tree. A leaf uses Field, Operator and Value, and a node with
    /// children uses Logic. The child list is created in the constructor, so it is empty rather
    /// than null for leaves.
    /// </summary>
    public class GridRequestFilters
    {
        public GridRequestFilters()
        {
            Filters = new List<GridRequestFilters>();
        }

        public List<GridRequestFilters> Filters { get; set; }
        public string Field { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }
        public string Logic { get; set; }
    }

}
