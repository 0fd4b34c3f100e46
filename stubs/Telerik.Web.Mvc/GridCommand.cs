// Stand-in for Telerik.Web.Mvc (not served anywhere): the grid's command, with the members this library calls.
using System.Collections.Generic;

namespace Telerik.Web.Mvc
{
    public class GridCommand
    {
        public int Page { get; set; }
        public int PageSize { get; set; }
        public IList<SortDescriptor> SortDescriptors { get; set; } = new List<SortDescriptor>();
        public IList<IFilterDescriptor> FilterDescriptors { get; set; } = new List<IFilterDescriptor>();
        public IList<GroupDescriptor> GroupDescriptors { get; set; } = new List<GroupDescriptor>();
        public IList<AggregateDescriptor> Aggregates { get; set; } = new List<AggregateDescriptor>();
    }
}
