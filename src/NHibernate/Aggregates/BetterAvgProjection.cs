/*
 * Averages a property through NHibernate's AvgProjection, but reports its result type as Decimal,
 * so the value read back maps to a decimal.
 */
using System;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Type;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Aggregates
{
  [Serializable]
  class BetterAvgProjection : AvgProjection
  {
    public BetterAvgProjection(string propertyName) : base(propertyName) { }

    public override IType[] GetTypes(ICriteria criteria, ICriteriaQuery criteriaQuery)
    {
      return new IType[] { NHibernateUtil.Decimal };
    }
  }
}
