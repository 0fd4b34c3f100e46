using System.Collections.Generic;

namespace TelerikMvcGridCustomBindingHelper.Aggregates
{
    /// <summary>
    /// The aggregate values of one grid member, keyed by the method name in lower case ("sum",
    /// "count", "average", "min", "max", "custom"): the shape the grid reads.
    /// </summary>
    public class AggregatesContainer
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        internal void Set(AggregateMethod aggregateMethod, object value)
        {
            _values[aggregateMethod.ToString().ToLowerInvariant()] = value;
        }

        public object GetValues()
        {
            return _values;
        }
    }

    public static class AggregatesContainerExtensions
    {
        public static void Push(this Dictionary<string, AggregatesContainer> containers, string property, object value, AggregateMethod aggregateMethod)
        {
            AggregatesContainer container;
            if (!containers.TryGetValue(property, out container))
                containers.Add(property, container = new AggregatesContainer());
            container.Set(aggregateMethod, value);
        }
    }
}
