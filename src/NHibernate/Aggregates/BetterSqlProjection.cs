using System.Collections.Generic;
using System.Text.RegularExpressions;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Engine;
using NHibernate.SqlCommand;
using NHibernate.SqlTypes;
using NHibernate.Type;
using System;
using TelerikMvcGridCustomBindingHelper.NHibernate.Util;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Aggregates
{
  /// <summary>
  /// A raw SQL projection in which each {Property} placeholder is replaced by its mapped column.
  /// Unless ignoreCast is set, each column and the whole expression are cast to the database type
  /// of the first entry in types.
  /// </summary>
  [Serializable]
  public sealed class BetterSqlProjection : IProjection
  {
    private readonly string _sql;
    private readonly string _groupBy;
    private readonly IType[] _types;
    private readonly string[] _aliases;
    private readonly string[] _columnAliases;
    private readonly bool _grouped;
    private readonly bool _ignoreCast;

    public BetterSqlProjection(string sql, string groupBy, string[] columnAliases, IType[] types, bool ignoreCast)
		{
			_sql = sql;
			_types = types;
      _ignoreCast = ignoreCast;
			_aliases = columnAliases;
			_columnAliases = columnAliases;
      // A null groupBy means the projection takes no part in GROUP BY.
      _grouped = (groupBy != null);
      _groupBy = groupBy;
		}

    /// <summary>
    /// One column named alias; a null type means no cast. A grouped projection groups by its own SQL.
    /// </summary>
    public BetterSqlProjection(string sqlString, string alias, IType type, bool group = false)
      : this(sqlString, group ? sqlString : null, new[] { alias }, type == null ? null : new[] { type }, type == null)
    {
    }
    
    public SqlString ToSqlString(ICriteria criteria, int position, ICriteriaQuery criteriaQuery)
    {
      return PrivateToSqlString(_sql, criteria, position, criteriaQuery, true);
    }

    public SqlString ToGroupSqlString(ICriteria criteria, ICriteriaQuery criteriaQuery)
    {
      // The group clause always uses position 0, because GetColumnAliases ignores the position,
      // and takes no alias.
      return PrivateToSqlString(_groupBy, criteria, 0, criteriaQuery, false);
    }

    private SqlString PrivateToSqlString(string sql, ICriteria criteria, int position, ICriteriaQuery criteriaQuery, bool withAlias)
    {
      var factory = criteriaQuery.Factory;
      // The cast type comes from the first IType only, so types must hold at least one entry when casting.
      var castType = _ignoreCast ? null : factory.Dialect.GetCastTypeName(GetTypes(criteria, criteriaQuery)[0].SqlTypes(factory)[0]);
      
      // Placeholders are taken from the text being built, the select or the group clause.
      // Example: "{Price}*{Qty}" yields the matches Price and Qty.
      MatchCollection matches = Regex.Matches(sql, @"\{(.*?)\}");

      foreach (Match match in matches)
      {
        var property = match.Groups[1].Value;
        var column = criteriaQuery.GetColumn(criteria, Generator.GetCriteriaPropertyFor(property));
        var cast = _ignoreCast ? column : string.Format("cast({0} as {1})", column, castType);

        // Replace also substitutes repeated occurrences of the same placeholder.
        sql = sql.Replace(match.Value, cast);        
      }

      // The alias comes from the first column alias, so columnAliases must hold at least one
      // entry.
      var alias = withAlias ? " as " + GetColumnAliases(position, criteria, criteriaQuery)[0] : string.Empty;
      sql = _ignoreCast 
        ? string.Format("({0}){1}", sql, alias) 
        : string.Format("cast({0} as {1}){2}", sql, castType, alias);

      return SqlString.Parse(sql);
    }

    public override string ToString()
    {
      return _sql;
    }

    public IType[] GetTypes(ICriteria crit, ICriteriaQuery criteriaQuery)
    {
      return _types;
    }

    public string[] Aliases { get { return _aliases; } }

    public string[] GetColumnAliases(int loc, ICriteria criteria, ICriteriaQuery criteriaQuery)
    {
      return _columnAliases;
    }

    public bool IsGrouped { get { return _grouped; } }

    public bool IsAggregate { get { return false; } }

    public TypedValue[] GetTypedValues(ICriteria criteria, ICriteriaQuery criteriaQuery)
    {
      return new TypedValue[] { };
    }

    public IType[] GetTypes(String alias, ICriteria crit, ICriteriaQuery criteriaQuery)
    {
      return null;
    }

    public string[] GetColumnAliases(String alias, int loc, ICriteria criteria, ICriteriaQuery criteriaQuery)
    {
      return null;
    }
  }
}
