// Stand-in for Telerik.Web.Mvc (not served anywhere): the grid's sort, filter, group and aggregate descriptors.
using System.Collections.Generic;
using System.ComponentModel;

namespace Telerik.Web.Mvc
{
    /// <summary>
    /// The interface is empty in this stub, while Telerik's IFilterDescriptor declares
    /// CreateFilterExpression, so a descriptor here cannot build its own filter expression.
    /// </summary>
    public interface IFilterDescriptor
    {
    }

    public class FilterDescriptor : IFilterDescriptor
    {
        public string Member { get; set; }
        public FilterOperator Operator { get; set; }
        public object Value { get; set; }
    }

    public class CompositeFilterDescriptor : IFilterDescriptor
    {
        public FilterCompositionLogicalOperator LogicalOperator { get; set; }
        public IList<IFilterDescriptor> FilterDescriptors { get; set; } = new List<IFilterDescriptor>();
    }

    public enum FilterOperator
    {
        IsLessThan,
        IsLessThanOrEqualTo,
        IsEqualTo,
        IsNotEqualTo,
        IsGreaterThanOrEqualTo,
        IsGreaterThan,
        StartsWith,
        EndsWith,
        Contains,
        IsContainedIn,
        DoesNotContain
    }

    public enum FilterCompositionLogicalOperator
    {
        And,
        Or
    }

    public class SortDescriptor
    {
        public string Member { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }

    public class GroupDescriptor
    {
        public string Member { get; set; }
        public ListSortDirection SortDirection { get; set; }
        public IList<AggregateFunction> AggregateFunctions { get; set; } = new List<AggregateFunction>();
    }

    public class AggregateDescriptor
    {
        public string Member { get; set; }
        public IList<AggregateFunction> Aggregates { get; set; } = new List<AggregateFunction>();
    }

    public class AggregateFunction
    {
        public string SourceField { get; set; }
        /// <summary>"Sum", "Count", "Average", "Min", "Max" or "Custom".</summary>
        public string AggregateMethodName { get; set; }
    }
}
