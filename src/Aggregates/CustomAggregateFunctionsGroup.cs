using System.Collections.Generic;
using Telerik.Web.Mvc.Infrastructure;

namespace TelerikMvcGridCustomBindingHelper.Aggregates
{
    /// <summary>
    /// A grid group with its aggregates: member -> (method -> value).
    /// </summary>
    public class CustomAggregateFunctionsGroup : AggregateFunctionsGroup
    {
        public Dictionary<string, object> Aggregates { get; set; }
    }
}
