/*
 * Builds deferred aggregate queries over the same rows as an existing QueryOver. Each public
 * method makes a projection for the named property and hands it to GetFutureValue. GetFutureValue
 * copies the query's root criteria, sets the projection on the copy rather than on the caller's
 * criteria, and registers the copy as a future value. Count and Avg use the Better projections,
 * which report Int64 and Decimal result types.
 */
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Aggregates
{
  using Projections = global::NHibernate.Criterion.Projections;

  public static class AggregatesHelper
  {
    private static IFutureValue<object> GetFutureValue(IQueryOver queryOver, IProjection aggregateProjection)
    {
      // The clone keeps the root criteria's restrictions, so the aggregate covers the same
      // filtered rows as the caller's query.
      var clone = CriteriaTransformer.Clone(queryOver.RootCriteria)
                                  .SetProjection(aggregateProjection);
      // A future value is not run here; NHibernate batches pending futures and runs them when a
      // value is first read.
      return clone.FutureValue<object>();
    }

    public static IFutureValue<object> Sum<TEntity>(string propertyName, IQueryOver<TEntity, TEntity> queryOver)
    {
        var projection = Projections.Sum(propertyName);
        return GetFutureValue(queryOver, projection);
    }

    public static IFutureValue<object> Count<TEntity>(string propertyName, IQueryOver<TEntity, TEntity> queryOver)
    {
        var projection = new BetterCountProjection(propertyName);
        return GetFutureValue(queryOver, projection);
    }

    public static IFutureValue<object> Avg<TEntity>(string propertyName, IQueryOver<TEntity, TEntity> queryOver)
    {
        var projection = new BetterAvgProjection(propertyName);
        return GetFutureValue(queryOver, projection);
    }

    public static IFutureValue<object> Min<TEntity>(string propertyName, IQueryOver<TEntity, TEntity> queryOver)
    {
        var projection = Projections.Min(propertyName);
        return GetFutureValue(queryOver, projection);
    }

    public static IFutureValue<object> Max<TEntity>(string propertyName, IQueryOver<TEntity, TEntity> queryOver)
    {
        var projection = Projections.Max(propertyName);
        return GetFutureValue(queryOver, projection);
    }
  }
}
