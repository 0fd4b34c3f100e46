using System.Collections.Generic;
using System.Linq;
using Telerik.Web.Mvc;

namespace TelerikMvcGridCustomBindingHelper.Aggregates
{
    public static class AggregatesBuilder
    {
        /// <summary>
        /// Gives each group descriptor the grid's aggregate functions that it lacks, so every group
        /// shows the same aggregates as the grid's footer.
        /// </summary>
        public static void CreateAggregates(IList<GroupDescriptor> groupDescriptors, IList<AggregateDescriptor> aggregates)
        {
            foreach (var groupDescriptor in groupDescriptors)
            {
                foreach (var function in aggregates.SelectMany(x => x.Aggregates))
                {
                    if (!groupDescriptor.AggregateFunctions.Any(x => x.SourceField == function.SourceField && x.AggregateMethodName == function.AggregateMethodName))
                        groupDescriptor.AggregateFunctions.Add(function);
                }
            }
        }
    }
}
