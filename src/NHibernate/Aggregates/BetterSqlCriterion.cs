/*
 * Turns a raw SQL fragment into an NHibernate criterion whose brace placeholders become mapped
 * columns when the query is rendered. It binds no parameter values, so any values must already be
 * written into the text.
 */
using System;
using System.Text.RegularExpressions;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Engine;
using NHibernate.SqlCommand;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Aggregates
{
  /// <summary>
  /// A raw SQL condition in which each {Property} placeholder is replaced by its mapped column.
  /// </summary>
  [Serializable]
  public sealed class BetterSqlCriterion : AbstractCriterion
  {
    private readonly string _sql;

    public BetterSqlCriterion(string sql)
    {
      _sql = sql;
    }

    public override SqlString ToSqlString(ICriteria criteria, ICriteriaQuery criteriaQuery)
    {
      var sql = _sql;
      // The lazy pattern matches each brace pair on its own, so "{Price} > {Cost}" yields Price
      // and Cost, and each is replaced by its column.
      foreach (Match match in Regex.Matches(_sql, @"\{(.*?)\}"))
        sql = sql.Replace(match.Value, criteriaQuery.GetColumn(criteria, match.Groups[1].Value));
      return SqlString.Parse(sql);
    }

    public override TypedValue[] GetTypedValues(ICriteria criteria, ICriteriaQuery criteriaQuery)
    {
      return new TypedValue[0];
    }

    public override IProjection[] GetProjections()
    {
      return null;
    }

    public override string ToString()
    {
      return _sql;
    }
  }
}
