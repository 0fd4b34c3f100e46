/*
 * Holds one pending aggregate: the property it covers, its aggregate method, and the deferred
 * value that gives the result when read. All three are set once in the constructor.
 */
using NHibernate;
using TelerikMvcGridCustomBindingHelper.Aggregates;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Aggregates
{
  class CustomAggregatesContainer : AggregatesContainer
  {
    public string Property { get; private set; }

    public IFutureValue<object> FutureValue { get; private set; }

    public AggregateMethod AggregateMethod { get; private set; }

    public CustomAggregatesContainer(string property, IFutureValue<object> futureValue, AggregateMethod aggregateMethod)
    {
      Property = property;
      FutureValue = futureValue;
      AggregateMethod = aggregateMethod;
    }
  }
}
