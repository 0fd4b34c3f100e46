/*
 * Turns a grid filter into a Dynamic LINQ predicate string and an ordered list of argument values,
 * where placeholder @n takes the value at index n. It also keeps an optional expression tree over
 * the entity for filters the string cannot express. The protected overrides append values to the
 * list and return string fragments, each numbering its own placeholders from @0.
 * ConcatenatePredicates renumbers placeholders from left to right whenever two fragments are
 * joined, so the order of the list must match the order in which placeholders appear. AndAlso and
 * OrElse merge another clause into this one, joining both value lists and either the string
 * predicates or the expression trees.
 */
namespace TelerikMvcGridCustomBindingHelper.DynamicQuery
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Dynamic;
    using System.Linq.Expressions;

    using Telerik.Web.Mvc;
    using TelerikMvcGridCustomBindingHelper.Mapper;
    using TelerikMvcGridCustomBindingHelper.Util;

    internal class DynamicWhereClause<TEntity, TViewModel> :
        BaseDynamicWhereClause<TEntity, TViewModel, string>
        where TEntity : class
        where TViewModel : class
    {
        private readonly List<object> _values = new List<object>();
        /// <summary>
        /// Expression-tree form of the filter. It is set by parsing the string predicate, by a grid
        /// property's own expression, or by merging.
        /// </summary>
        private System.Linq.Expressions.Expression<Func<TEntity, bool>> _customExpression;

        public DynamicWhereClause()
        {
        }

        public DynamicWhereClause(
            FilterDescriptor filterDescriptor,
            CaseInsensitive<TEntity> caseInsensitive,
            bool queryAcceptNullValuesWhenFiltering,
            ValueResolvers queryValueResolvers)
            : base(filterDescriptor, caseInsensitive, queryAcceptNullValuesWhenFiltering, queryValueResolvers)
        {
            // Parses the predicate with the values gathered so far; ParseLambda throws if the
            // string does not parse against TEntity.
            if (Predicate.IsNotNullOrWhiteSpace())
            {
                _customExpression =
                    (Expression<Func<TEntity, bool>>)DynamicExpression.ParseLambda(typeof(TEntity), typeof(bool), Predicate, _values.ToArray());
            }
        }

        public object[] Values
        {
            // Returns a copy, so callers cannot change the list.
            get { return _values.ToArray(); }
        }

        public Expression<Func<TEntity, bool>> CustomExpression
        {
            // Each read builds a new lambda through RebindParameters; it is null while no tree is
            // set.
            get { return RebindParameters(_customExpression); }
        }

        /// <summary>
        /// Rebuilds the lambda over its own first parameter, with each parameter mapped to itself
        /// in the rebinder; a null predicate passes through as null.
        /// </summary>
        private static Expression<Func<TEntity, bool>> RebindParameters(Expression<Func<TEntity, bool>> predicate)
        {
            if (predicate == null) return null;

            Expression expr = ParameterRebinder.ReplaceParameters(
                predicate.Parameters.ToDictionary(p => p, p => p), predicate.Body, true);

            return Expression.Lambda<Func<TEntity, bool>>(expr, new[] { predicate.Parameters[0] }); 
        }

        public override bool HasFilters()
        {
            // A tree alone is enough to count as a filter, whatever the base reports.
            return base.HasFilters() || CustomExpression != null;
        }

        public void AndAlso(DynamicWhereClause<TEntity, TViewModel> anotherDynamicWhereClause)
        {
            MergePredicateFrom(anotherDynamicWhereClause, false);
        }

        public void OrElse(DynamicWhereClause<TEntity, TViewModel> anotherDynamicWhereClause)
        {
            MergePredicateFrom(anotherDynamicWhereClause, true);
        }

        private void MergePredicateFrom(DynamicWhereClause<TEntity, TViewModel> anotherDynamicWhereClause,
                                        bool useOrElse)
        {
            // The other clause's values go after this clause's values, in line with
            // ConcatenatePredicates numbering the right side's placeholders after the left side's.
            _values.AddRange(anotherDynamicWhereClause._values);
            base.MergePredicateFrom(anotherDynamicWhereClause, useOrElse);
            // With no string predicate left, only the custom expressions can carry a filter: one
            // alone is kept, two are combined below.
            if (Predicate == null && (CustomExpression == null || anotherDynamicWhereClause.CustomExpression == null))
            {
                _customExpression = CustomExpression ?? anotherDynamicWhereClause.CustomExpression;
            }
            else if (CustomExpression == null)
            {
                // This branch is reached only with a string predicate present, so the merged
                // string is parsed into a tree with the combined values.
                _customExpression =
                    (Expression<Func<TEntity, bool>>)DynamicExpression.ParseLambda(typeof(TEntity), typeof(bool), Predicate, _values.ToArray());
            }
            else
            {
                // When both trees exist they are combined directly, and any merged string
                // predicate is not added to the result here.
                if (anotherDynamicWhereClause.CustomExpression != null)
                {
                    _customExpression = useOrElse
                        ? PredicateBuilder.OrElse(CustomExpression, anotherDynamicWhereClause.CustomExpression)
                        : PredicateBuilder.AndAlso(CustomExpression, anotherDynamicWhereClause.CustomExpression);
                }
                else
                {
                    // Only this clause has a tree, so the merged string predicate is parsed and
                    // combined with it.
                    Expression<Func<TEntity, bool>> otherCustomExpression =
                        (Expression<Func<TEntity, bool>>)DynamicExpression.ParseLambda(typeof(TEntity), typeof(bool), Predicate, _values.ToArray());

                    _customExpression = useOrElse
                        ? PredicateBuilder.OrElse(CustomExpression, otherCustomExpression)
                        : PredicateBuilder.AndAlso(CustomExpression, otherCustomExpression);
                }
            }
        }

        protected override string OrElse(string left, string right)
        {
            // Uses the default of ConcatenatePredicates, which joins with ||.
            return ConcatenatePredicates(left, right);
        }

        protected override string AndAlso(string left, string right)
        {
            return ConcatenatePredicates(left, right, false);
        }

        private static string ConcatenatePredicates(string left, string right, bool useOrElse = true)
        {
            // If one side is empty, the other side is returned unchanged and is not renumbered.
            if (left.IsNullOrWhiteSpace()) return right;
            if (right.IsNullOrWhiteSpace()) return left;
            // Each side is parenthesized, so an OR inside one side stays within it when joined with &&.
            string resultPredicate = string.Format("({0}) {1} ({2})", left, (useOrElse ? "||" : "&&"), right);
            // Every @ is renumbered in order of appearance: the digits after it are dropped and
            // replaced by its index. For example, "(Name == @0) && (Age > @0)" splits into three
            // pieces and becomes "(Name == @0) && (Age > @1)".
            var splits = resultPredicate.Split('@');
            for (int i = 0; i < splits.Length - 1; i++)
            {
                int toRemove = 0;
                char c;
                int g;
                var splitNext = splits[i + 1];
                for (int j = 0; j < splitNext.Length; j++)
                {
                    c = splitNext[j];
                    // Each char is tested on its own, so a whole run of digits after @ is counted
                    // into toRemove.
                    if (int.TryParse(c.ToString(GridModelMapper.ConfigurationObject.DefaultCulture), out g))
                    {
                        toRemove++;
                        continue;
                    }
                    break;
                }
                // After the first pass the text is rebuilt from the growing result, because
                // splits[i] no longer holds everything before this @.
                resultPredicate = string.Format(
                    "{0}@{1}{2}",
                    i == 0 ? splits[i] : resultPredicate,
                    i,
                    splitNext.Substring(toRemove));
            }
            return resultPredicate.Trim();
        }

        protected override string BuildPredicateThatAcceptNullValues(INullSubstitute nullSubstitutes, bool useNotEquals)
        {
            // With substitutes, each substitute value becomes another accepted match; without
            // them, only a literal null comparison is added.
            if (nullSubstitutes != null)
            {
                var substituteIsString = false;
                IList<object> nullValues = new List<object>(nullSubstitutes.NullValues().Count);
                foreach (var nullValue in nullSubstitutes.NullValues())
                {
                    try
                    {
                        // A substitute that cannot be converted to the property type is skipped by
                        // the catch below.
                        var convertedValue = nullValue.ChangeType(GridPropertyInfo.PropertyType);
                        // For a string property with case-insensitive substitutes the value is
                        // lowered, and the flag then makes every non-null substitute compare
                        // against the lowered property.
                        if (GridPropertyInfo.PropertyType == typeof(string) && convertedValue != null && nullSubstitutes.IsCaseInsensitive)
                        {
                            convertedValue =
                                ((string)convertedValue).ToLowerInvariant();
                            substituteIsString = true;
                        }
                        nullValues.Add(convertedValue);
                    }
                    catch
                    {
                        continue;
                    }
                }
                var result = string.Empty;
                foreach (var nullValue in nullValues)
                {
                    // A non-null substitute adds its value and a clause on @0, which is renumbered
                    // when joined; a null one compares with literal null and adds no value. For
                    // example, "N/A" and null with == give "(Prop == @0) || (Prop == null)".
                    if (nullValue != null)
                    {
                        _values.Add(nullValue);
                        result = BuildPredicateThatAcceptNullValues(result, useNotEquals, false, substituteIsString);
                    }
                    else
                    {
                        result = BuildPredicateThatAcceptNullValues(result, useNotEquals);
                    }
                }
                // The substitute clauses follow the existing predicate, so their placeholders are
                // numbered after its own.
                return OrElse(Predicate, result);
            }
            return BuildPredicateThatAcceptNullValues(Predicate, useNotEquals);
        }

        private string BuildPredicateThatAcceptNullValues(string predicate, bool useNotEquals, bool compareToLiteralNull = true, bool caseInsensitive = false)
        {
            var targetProperty = caseInsensitive
                                     ? string.Format("{0}.ToLowerInvariant()", TargetProperty)
                                     : TargetProperty;
            var targetValue = compareToLiteralNull
                                  ? "null"
                                  : (caseInsensitive && ConvertedValue != null
                                         ? "@0.ToLowerInvariant()"
                                         : "@0");
            return OrElse(predicate, string.Format("{0} {1} {2}", targetProperty, (useNotEquals ? "!=" : "=="), targetValue));
        }

        protected override string BuildPredicateWithBooleanSubstitutes(IEnumerable<object> booleanSubstitutes)
        {
            // Substitutes are only allowed for boolean filter values, and only the == and !=
            // operators are accepted.
            Guard.If(!(ConvertedValue is bool))
                .Throw<ArgumentException>(string.Format(
                    "Property \"{0}.{1}\" was not of type boolean.", typeof(TEntity).Name, TargetProperty));
            switch (InnerFilterDescriptor.Operator)
            {
                case FilterOperator.IsEqualTo:
                    return OrElse(Predicate, GetBooleanSubstitutePredicate(booleanSubstitutes, "=="));
                case FilterOperator.IsNotEqualTo:
                    return OrElse(Predicate, GetBooleanSubstitutePredicate(booleanSubstitutes, "!="));
                default:
                    throw new NotSupportedException(string.Format(
                        "The method or expression \"{0}\" is not supported when the value is a boolean.",
                        InnerFilterDescriptor.Operator));
            }
        }

        private string GetBooleanSubstitutePredicate(IEnumerable<object> substitutes, string expOperator)
        {
            var targetProperty = TargetProperty;
            var result = string.Empty;
            // The substitutes are walked in reverse order. Each placeholder index is the count of
            // @ already in result, so numbering starts at @0 and follows the order of additions to
            // _values. For example, [1, null] on bool? with == gives "Prop.HasValue == @0 || Prop
            // == @1", with values false and 1.
            var substitutesArray = substitutes.Reverse().ToArray();
            for (int i = 0, length = substitutesArray.Length; i < length; i++)
            {
                var substitute = substitutesArray.ElementAt(i);
                var parameter = string.Format("@{0}", result.Count(c => c == '@'));
                // For bool?, a null substitute is matched by comparing HasValue with false, so
                // with == it selects rows that have no value.
                if (GridPropertyInfo.PropertyType == typeof(bool?) && substitute == null)
                {
                    _values.Add(false);
                    var expr = string.Format("{0}.HasValue {1} {2}", targetProperty, expOperator, parameter);
                    result = string.IsNullOrWhiteSpace(result) ? expr : result + " || " + expr;
                }
                else if (substitute == null)
                {
                    // On other types, null compares with literal null and uses no placeholder or
                    // value.
                    var expr = string.Format("{0} {1} null", targetProperty, expOperator);
                    result = string.IsNullOrWhiteSpace(result) ? expr : result + " || " + expr;
                }
                else
                {
                    _values.Add(substitute);
                    var expr = string.Format("{0} {1} {2}", targetProperty, expOperator, parameter);
                    // Fragments are joined with a bare ||, without parentheses; the caller's
                    // OrElse wraps the whole result.
                    result = result.IsNullOrWhiteSpace() ? expr : result + " || " + expr;
                }
            }
            return result;
        }

        protected override string BuildPredicateCaseSensitive(object value)
        {
            // When the property has its own expression, the filter becomes a tree, and no string
            // or value is produced.
            if (GridPropertyInfo.CustomExpression != null)
            {
                BuildPredicateCaseSensitiveWithCustomExpression(GridPropertyInfo.CustomExpression, value);
                return null;
            }
            // Adds one value for one @0, which is renumbered when the fragment is joined.
            _values.Add(value);
            var targetProperty = TargetProperty;
            switch (InnerFilterDescriptor.Operator)
            {
                case FilterOperator.IsEqualTo:
                    return targetProperty + " == @0";
                case FilterOperator.IsNotEqualTo:
                    return targetProperty + " != @0";
                case FilterOperator.StartsWith:
                    return targetProperty + ".StartsWith(@0)";
                case FilterOperator.EndsWith:
                    return targetProperty + ".EndsWith(@0)";
                case FilterOperator.Contains:
                    return targetProperty + ".Contains(@0)";
                case FilterOperator.DoesNotContain:
                    return "!" + targetProperty + ".Contains(@0)";
                case FilterOperator.IsGreaterThan:
                    return targetProperty + " > @0";
                case FilterOperator.IsGreaterThanOrEqualTo:
                    return targetProperty + " >= @0";
                case FilterOperator.IsLessThan:
                    return targetProperty + " < @0";
                case FilterOperator.IsLessThanOrEqualTo:
                    return targetProperty + " <= @0";
                default:
                    throw new NotSupportedException(
                        string.Format("The method or expression \"{0}\" is not supported.",
                                      InnerFilterDescriptor.Operator));
            }
        }

        /// <summary>
        /// Applies the operator to the body of the property's expression, with the value as a
        /// constant; StartsWith, EndsWith and Contains are looked up by name on the body's type.
        /// The constant's type must suit the body for the comparisons, and the lambda must take one
        /// TEntity parameter, or the Expression factory methods throw.
        /// </summary>
        private void BuildPredicateCaseSensitiveWithCustomExpression(LambdaExpression customExpression, object value)
        {
            Expression body;
            switch (InnerFilterDescriptor.Operator)
            {
                case FilterOperator.IsEqualTo:
                    body = Expression.Equal(customExpression.Body, Expression.Constant(value));
                    break;
                case FilterOperator.IsNotEqualTo:
                    body = Expression.NotEqual(customExpression.Body, Expression.Constant(value));
                    break;
                case FilterOperator.StartsWith:
                    body = Expression.Call(customExpression.Body, "StartsWith", null, Expression.Constant(value));
                    break;
                case FilterOperator.EndsWith:
                    body = Expression.Call(customExpression.Body, "EndsWith", null, Expression.Constant(value));
                    break;
                case FilterOperator.Contains:
                    body = Expression.Call(customExpression.Body, "Contains", null, Expression.Constant(value));
                    break;
                case FilterOperator.DoesNotContain:
                    body =
                        Expression.Not(
                            Expression.Call(customExpression.Body, "Contains", null,
                                            Expression.Constant(value)));
                    break;
                case FilterOperator.IsGreaterThan:
                    body = Expression.GreaterThan(customExpression.Body, Expression.Constant(value));
                    break;
                case FilterOperator.IsGreaterThanOrEqualTo:
                    body = Expression.GreaterThanOrEqual(customExpression.Body, Expression.Constant(value));
                    break;
                case FilterOperator.IsLessThan:
                    body = Expression.LessThan(customExpression.Body, Expression.Constant(value));
                    break;
                case FilterOperator.IsLessThanOrEqualTo:
                    body = Expression.LessThanOrEqual(customExpression.Body, Expression.Constant(value));
                    break;
                default:
                    throw new NotSupportedException(
                        string.Format("The method or expression \"{0}\" is not supported.",
                            InnerFilterDescriptor.Operator));
            }
            // Replaces any tree set before.
            _customExpression = Expression.Lambda<Func<TEntity, bool>>(body, customExpression.Parameters);
        }

        protected override string BuildPredicateCaseInsensitive(string value)
        {
            // The value and the property side are both lowered with ToLowerInvariant, so both
            // sides are compared in the same lower case.
            _values.Add(value.ToLowerInvariant());
            var targetProperty = string.Format("{0}.ToLowerInvariant()", TargetProperty);
            // Ordering comparisons such as > are not handled here and fall through to the
            // exception.
            switch (InnerFilterDescriptor.Operator)
            {
                case FilterOperator.IsEqualTo:
                    return targetProperty + " == @0";
                case FilterOperator.IsNotEqualTo:
                    return targetProperty + " != @0";
                case FilterOperator.StartsWith:
                    return targetProperty + ".StartsWith(@0)";
                case FilterOperator.EndsWith:
                    return targetProperty + ".EndsWith(@0)";
                case FilterOperator.Contains:
                    return targetProperty + ".Contains(@0)";
                case FilterOperator.DoesNotContain:
                    return "!" + targetProperty + ".Contains(@0)";
                default:
                    throw new NotSupportedException(
                        string.Format("The method or expression \"{0}\" is not supported.",
                                      InnerFilterDescriptor.Operator));
            }
        }
    }
}
