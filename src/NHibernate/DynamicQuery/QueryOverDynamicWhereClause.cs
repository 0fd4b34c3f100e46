/*
 * Turns one grid filter descriptor into an NHibernate ICriterion for QueryOver queries. The
 * filtered column is resolved once into a projection, from either a mapped property or a custom
 * SQL expression, and every predicate the instance builds reuses it. The overridden builders cover
 * plain, case-insensitive, null-substitute and boolean-substitute filters. Results are joined
 * through null-tolerant OrElse and AndAlso overrides, where a null side counts as no condition.
 * Separate clauses can be merged with the public OrElse and AndAlso.
 */
namespace TelerikMvcGridCustomBindingHelper.NHibernate.DynamicQuery
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using global::NHibernate.Criterion;
    using global::NHibernate.Type;
    using Telerik.Web.Mvc;
    using TelerikMvcGridCustomBindingHelper.DynamicQuery;
    using TelerikMvcGridCustomBindingHelper.Mapper;
    using TelerikMvcGridCustomBindingHelper.NHibernate.Aggregates;
    using TelerikMvcGridCustomBindingHelper.NHibernate.Util;
    using TelerikMvcGridCustomBindingHelper.Util;

    internal class QueryOverDynamicWhereClause<TEntity, TViewModel> : BaseDynamicWhereClause<TEntity, TViewModel, ICriterion>
        where TEntity : class
        where TViewModel : class
    {
        /// <summary>
        /// Lazily filled cache for the column projection; set on the first successful read of
        /// PropertyProjection and reused afterwards.
        /// </summary>
        private IProjection _propertyProjection;

        public QueryOverDynamicWhereClause()
        {
        }

        public QueryOverDynamicWhereClause(FilterDescriptor filterDescriptor, CaseInsensitive<TEntity> caseInsensitive, bool queryAcceptNullValuesWhenFiltering, ValueResolvers queryValueResolvers)
            : base(filterDescriptor, caseInsensitive, queryAcceptNullValuesWhenFiltering, queryValueResolvers)
        {
        }

        private IProjection PropertyProjection
        {
            get
            {
                if (_propertyProjection != null)
                {
                    return _propertyProjection;
                }

                // A mapped target property takes precedence; Generator maps its name to the
                // criteria path before projecting.
                if (TargetProperty.IsNotNullOrWhiteSpace())
                {
                    _propertyProjection = Projections.Property(Generator.GetCriteriaPropertyFor(TargetProperty));
                }
                else
                {
                    // With no target property the column must come from a custom expression
                    // rendered to SQL; if there is none the getter throws and the cache stays
                    // empty, so the next read tries again.
                    var customExpression = GridPropertyInfo.CustomExpression;
                    if (customExpression == null)
                    {
                        throw new InvalidOperationException("Target property or expression for filter descriptor could not be found.");
                    }

                    var sql = customExpression.ToSqlString(false);

                    // The SQL is wrapped with a fixed alias, no result type and no grouping.
                    _propertyProjection = new BetterSqlProjection(
                        sqlString: sql,
                        alias: "betterSqlProjectionResult",
                        type: null,
                        group: false);
                }

                return _propertyProjection;
            }
        }

        /// <summary>
        /// Merges another clause's predicate into this one with OR via MergePredicateFrom.
        /// </summary>
        public void OrElse(QueryOverDynamicWhereClause<TEntity, TViewModel> anotherQueryOverDynamicWhereClause)
        {
            this.MergePredicateFrom(anotherQueryOverDynamicWhereClause, orElse: true);
        }

        public void AndAlso(QueryOverDynamicWhereClause<TEntity, TViewModel> anotherQueryOverDynamicWhereClause)
        {
            this.MergePredicateFrom(anotherQueryOverDynamicWhereClause, orElse: false);
        }

        /// <summary>
        /// A null side means no condition: OrElse(null, x) is x and OrElse(null, null) is null,
        /// which lets the Aggregate calls below start from a null seed.
        /// </summary>
        protected override ICriterion OrElse(ICriterion left, ICriterion right)
        {
            if (left == null)
            {
                return right;
            }
            if (right == null)
            {
                return left;
            }
            return Restrictions.Or(left, right);
        }

        /// <summary>
        /// Same null handling as OrElse, joined with AND.
        /// </summary>
        protected override ICriterion AndAlso(ICriterion left, ICriterion right)
        {
            if (left == null)
            {
                return right;
            }
            if (right == null)
            {
                return left;
            }
            return Restrictions.And(left, right);
        }

        public override bool HasFilters()
        {
            // Reading PropertyProjection here resolves and caches the column, so a clause with a
            // predicate but no resolvable column throws instead of returning false.
            return this.Predicate != null && this.PropertyProjection != null;
        }

        protected override ICriterion BuildPredicateCaseSensitive(object value)
        {
            var projection = this.PropertyProjection;
            // Runs before the switch so any operator change it makes for a null value is what the
            // switch sees.
            if (value == null)
            {
                this.EnforceEqualityOperator();
            }
            switch (this.InnerFilterDescriptor.Operator)
            {
                case FilterOperator.IsEqualTo:
                    // A null value takes the IS NULL form rather than Eq, and IS NOT NULL for
                    // not-equals.
                    if (value != null)
                    {
                        return Restrictions.Eq(projection, value);
                    }
                    else
                    {
                        return Restrictions.IsNull(projection);
                    }
                case FilterOperator.IsNotEqualTo:
                    if (value != null)
                    {
                        return Restrictions.Not(Restrictions.Eq(projection, value));
                    }
                    return Restrictions.IsNotNull(projection);
                case FilterOperator.StartsWith:
                    // Convert.ToString turns a null value into an empty string; for "ab", Start
                    // gives LIKE 'ab%', End '%ab' and Anywhere '%ab%'.
                    return Restrictions.Like(projection, Convert.ToString(value), MatchMode.Start);
                case FilterOperator.EndsWith:
                    return Restrictions.Like(projection, Convert.ToString(value), MatchMode.End);
                case FilterOperator.Contains:
                    return Restrictions.Like(projection, Convert.ToString(value), MatchMode.Anywhere);
                case FilterOperator.DoesNotContain:
                    return Restrictions.Not(Restrictions.Like(projection, Convert.ToString(value), MatchMode.Anywhere));
                case FilterOperator.IsGreaterThan:
                    return Restrictions.Gt(projection, value);
                case FilterOperator.IsGreaterThanOrEqualTo:
                    return Restrictions.Ge(projection, value);
                case FilterOperator.IsLessThan:
                    return Restrictions.Lt(projection, value);
                case FilterOperator.IsLessThanOrEqualTo:
                    return Restrictions.Le(projection, value);
                default:
                    // Operators not listed, such as the collection ones, are rejected here.
                    throw new NotSupportedException(
                        string.Format(
                            "The method or expression \"{0}\" is not supported.", this.InnerFilterDescriptor.Operator));
            }
        }

        /// <summary>
        /// Even equality uses InsensitiveLike with MatchMode.Exact, so "abc" matches "ABC"; only
        /// text operators are accepted.
        /// </summary>
        protected override ICriterion BuildPredicateCaseInsensitive(string value)
        {
            var projection = this.PropertyProjection;
            if (value == null)
            {
                this.EnforceEqualityOperator();
            }

            switch (this.InnerFilterDescriptor.Operator)
            {
                case FilterOperator.IsEqualTo:
                    return Restrictions.InsensitiveLike(projection, value, MatchMode.Exact);
                case FilterOperator.IsNotEqualTo:
                    return Restrictions.Not(Restrictions.InsensitiveLike(projection, value, MatchMode.Exact));
                case FilterOperator.StartsWith:
                    return Restrictions.InsensitiveLike(projection, value, MatchMode.Start);
                case FilterOperator.EndsWith:
                    return Restrictions.InsensitiveLike(projection, value, MatchMode.End);
                case FilterOperator.Contains:
                    return Restrictions.InsensitiveLike(projection, value, MatchMode.Anywhere);
                case FilterOperator.DoesNotContain:
                    return Restrictions.Not(Restrictions.InsensitiveLike(projection, value, MatchMode.Anywhere));
                default:
                    throw new NotSupportedException(
                        string.Format(
                            "The method or expression \"{0}\" is not supported.", this.InnerFilterDescriptor.Operator));
            }
        }

        /// <summary>
        /// With substitutes, each configured null value is converted to the column type and
        /// matched, and the matches are combined with the existing predicate; without substitutes
        /// only IS NULL, or its negation, is added.
        /// </summary>
        protected override ICriterion BuildPredicateThatAcceptNullValues(INullSubstitute nullSubstitutes, bool useNotEquals)
        {
            if (nullSubstitutes != null)
            {
                // Query null substitute
                var nullValues = new List<object>(nullSubstitutes.NullValues().Count);
                // Values that fail conversion are dropped by the empty catch, so a substitute like
                // "N/A" on an int column adds no condition.
                foreach (object nullValue in nullSubstitutes.NullValues())
                {
                    // Convert the null value(s) to match the property type.
                    try
                    {
                        nullValues.Add(Reflector.ChangeType(nullValue, this.GridPropertyInfo.PropertyType, null));
                    }
                    catch
                    {
                    }
                }

                // Case-insensitive matching applies only to string columns whose substitutes are
                // marked case-insensitive.
                var caseInsensitive = this.GridPropertyInfo.PropertyType == typeof(string) && nullSubstitutes.IsCaseInsensitive;

                // The substitute conditions are ORed together, then ORed with the existing
                // predicate. For substitutes "" and "N/A" on a string column this gives predicate
                // OR col = '' OR col = 'N/A'; not-equals ANDs the negated ones instead.
                var predicate = nullValues.Select(
                    nullValue =>
                        this.BuildPredicateThatAcceptNullValues(
                            null, nullValue, useNotEquals: useNotEquals, caseInsensitive: caseInsensitive))
                    .Aggregate((ICriterion)null, useNotEquals ? this.AndAlso : this.OrElse);

                // If no substitute converted, predicate is null and the null-tolerant combiners
                // return the existing Predicate unchanged.
                return useNotEquals ? this.AndAlso(this.Predicate, predicate) : this.OrElse(this.Predicate, predicate);
            }
            return this.BuildPredicateThatAcceptNullValues(this.Predicate, null, useNotEquals: useNotEquals);
        }

        /// <summary>
        /// Builds one condition, IS NULL for a null value and equality otherwise, and ORs it onto
        /// predicate; the substitute loop passes null, so it gets the bare condition back.
        /// </summary>
        private ICriterion BuildPredicateThatAcceptNullValues(ICriterion predicate = null, object nullValue = null,  bool useNotEquals = false, bool caseInsensitive = false)
        {
            var projection = this.PropertyProjection;

            ICriterion where = nullValue == null ? Restrictions.IsNull(projection) : Restrictions.Eq(projection, nullValue);

            var text = nullValue as string;
            // Blank or whitespace strings keep the plain Eq; only visible text switches to
            // InsensitiveLike.
            if (caseInsensitive && !string.IsNullOrWhiteSpace(text))
            {
                where = Restrictions.InsensitiveLike(projection, text, MatchMode.Exact);
            }

            // Negation comes last so it also wraps the insensitive form.
            if (useNotEquals)
            {
                where = Restrictions.Not(where);
            }

            return this.OrElse(predicate, where);
        }

        protected override ICriterion BuildPredicateWithBooleanSubstitutes(IEnumerable<object> booleanSubstitutes)
        {
            // Boolean substitutes only make sense for a bool filter value, so anything else is
            // rejected before building.
            Guard.If(!(this.ConvertedValue is bool)).Throw<ArgumentException>(
                    string.Format(
                        "Property \"{0}.{1}\" was not of type boolean.",
                        typeof(TEntity).Name,
                        this.TargetProperty));

            var prop = this.PropertyProjection;
            switch (this.InnerFilterDescriptor.Operator)
            {
                case FilterOperator.IsEqualTo:
                    return GetEqualsBooleanSubstitutePredicate(booleanSubstitutes, prop);
                case FilterOperator.IsNotEqualTo:
                    return GetNotEqualsBooleanSubstitutePredicate(booleanSubstitutes, prop);
                default:
                    throw new NotSupportedException(
                        string.Format(
                            "The method or expression \"{0}\" is not supported when the value is a boolean.", 
                            this.InnerFilterDescriptor.Operator));
            }
        }

        /// <summary>
        /// Each substitute becomes Eq, or IS NULL when the substitute is null, and all are ORed;
        /// substitutes true and 1 give col = true OR col = 1, and an empty list yields null.
        /// </summary>
        private static ICriterion GetEqualsBooleanSubstitutePredicate(IEnumerable<object> substitutes, IProjection prop)
        {
            return substitutes.Select(
                        substitute =>
                        {
                            if (substitute != null)
                            {
                                return Restrictions.Eq(prop, substitute);
                            }

                            return Restrictions.IsNull(prop);
                        }).Aggregate(
                            (ICriterion)null, 
                            (current, expression) => current == null ? expression : Restrictions.Or(current, expression));
        }

        /// <summary>
        /// The negated substitutes are ANDed, so a row passes only if it differs from every
        /// substitute; a NULL column differs from each non-null substitute.
        /// </summary>
        private static ICriterion GetNotEqualsBooleanSubstitutePredicate(IEnumerable<object> substitutes, IProjection prop)
        {
            return substitutes.Select(
                    substitute =>
                    {
                        if (substitute != null)
                        {
                            // The IS NULL alternative is needed because NOT (col = x) is not true
                            // for a NULL column in SQL; a null substitute itself becomes IS NOT
                            // NULL.
                            return Restrictions.Or(Restrictions.Not(Restrictions.Eq(prop, substitute)), Restrictions.IsNull(prop));
                        }

                        return Restrictions.IsNotNull(prop);
                    }).Aggregate(
                        (ICriterion)null, 
                        (current, expression) => current == null ? expression : Restrictions.And(current, expression));
        }
    }
}
