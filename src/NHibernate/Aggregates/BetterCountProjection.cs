/*
 * Counts a property through NHibernate's CountProjection, but reports its result type as Int64, so
 * the value read back maps to a long.
 */
using System;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Type;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Aggregates
{
  [Serializable]
  class BetterCountProjection : CountProjection
  {
    public BetterCountProjection(string prop) : base(prop) { }

    public override IType[] GetTypes(ICriteria criteria, ICriteriaQuery criteriaQuery)
    {
      return new IType[] { NHibernateUtil.Int64 };
    }
  }
}
