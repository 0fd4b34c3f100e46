// Stand-in for Telerik.Web.Mvc (not served anywhere): what a grid action returns, and the grid's groups.
using System.Collections;

namespace Telerik.Web.Mvc
{
    public class GridModel
    {
        public IEnumerable Data { get; set; }
        public int Total { get; set; }
        public object Aggregates { get; set; }
    }
}

namespace Telerik.Web.Mvc.Infrastructure
{
    public interface IGroup
    {
        object Key { get; }
        string Member { get; }
        IEnumerable Items { get; }
        bool HasSubgroups { get; }
    }

    public class AggregateFunctionsGroup : IGroup
    {
        public object Key { get; set; }
        public string Member { get; set; }
        public IEnumerable Items { get; set; }
        public bool HasSubgroups { get; set; }
    }
}
