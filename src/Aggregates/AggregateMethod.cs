/*
 * Aggregate kinds that grid function names parse into, plus Custom.
 */
namespace TelerikMvcGridCustomBindingHelper.Aggregates
{
    public enum AggregateMethod
    {
        Sum,
        Count,
        Average,
        Min,
        Max,
        Custom
    }
}
