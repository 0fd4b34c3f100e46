/*
 * Turns one grid filter on a view-model member into an NHibernate criterion for the mapped entity
 * property. The constructor first resolves the member through GridModelMapper and then builds
 * Predicate at once. A bool value on a property with registered boolean substitutes is matched
 * against the substitute strings, and any other value goes through the plain operator switch. An
 * unsupported operator throws NotSupportedException from the constructor, so a caller gets either
 * a ready Predicate or an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Telerik.Web.Mvc;
using TelerikMvcGridCustomBindingHelper.Exceptions;
using TelerikMvcGridCustomBindingHelper.Mapper;

namespace TelerikMvcGridCustomBindingHelper.NHibernate
{
  internal class DynamicWhereClause<TEntity, TViewModel>
  {
    private readonly FilterDescriptor _filterDescriptor;
    private readonly BooleanSubstitutes _booleanSubstitutes;
    private readonly GridPropertyInfo _gridPropertyInfo;
    /// <summary>
    /// The filter value as passed to the constructor; the descriptor's own value is not read here.
    /// </summary>
    private readonly object _originalValue;

    /// <summary>
    /// Set once during construction; it is null when the substitute list for a boolean filter is
    /// empty.
    /// </summary>
    public ICriterion Predicate { get; private set; }

    public DynamicWhereClause(FilterDescriptor filterDescriptor, BooleanSubstitutes booleanSubstitutes, object value)
    {
      _filterDescriptor = filterDescriptor;
      _booleanSubstitutes = booleanSubstitutes;
      // Throws PropertyNotFoundException if the member has no mapping, before any predicate is
      // built.
      _gridPropertyInfo = GetGridPropertyInfo(filterDescriptor.Member);
      _originalValue = value;

      InitializePredicate();
    }

    private void InitializePredicate()
    {
      // Both conditions are needed: a bool value on a property without substitutes, or a non-bool
      // value on one with substitutes, takes the plain switch.
      var hasBooleanSubstitute = _booleanSubstitutes.HasSubstituteFor<TEntity, TViewModel>(_gridPropertyInfo);
      if (hasBooleanSubstitute && _originalValue is bool)
        BuildPredicate(_booleanSubstitutes);
      else
        BuildPredicate();
    }

    private void BuildPredicate()
    {
      var value = _originalValue;
      // For example a path of Customer.Address.City is cut to City, so the criterion names only
      // the last segment.
      var propertyPath = _gridPropertyInfo.PropertyPath;
      //Projection may have .operator so we ned to trim the string to get original property
      if (propertyPath.Contains(".")) propertyPath = propertyPath.Substring(propertyPath.LastIndexOf('.') + 1);

      switch (_filterDescriptor.Operator)
      {
        case FilterOperator.IsEqualTo:
          Predicate = Restrictions.Eq(propertyPath, value);
          break;
        case FilterOperator.IsNotEqualTo:
          Predicate = Restrictions.Not(Restrictions.Eq(propertyPath, value));
          break;
        case FilterOperator.StartsWith:
          // Like takes a string, so the value is converted with ToString; Start, Anywhere and End
          // put the wildcard after the text, on both sides of it, or before it.
          Predicate = Restrictions.Like(propertyPath, value.ToString(), MatchMode.Start);
          break;
        case FilterOperator.Contains:
          Predicate = Restrictions.Like(propertyPath, value.ToString(), MatchMode.Anywhere);
          break;
        case FilterOperator.EndsWith:
          Predicate = Restrictions.Like(propertyPath, value.ToString(), MatchMode.End);
          break;
        // The ordering comparisons pass the value as given, without conversion.
        case FilterOperator.IsGreaterThanOrEqualTo:
          Predicate = Restrictions.Ge(propertyPath, value);
          break;
        case FilterOperator.IsGreaterThan:
          Predicate = Restrictions.Gt(propertyPath, value);
          break;
        case FilterOperator.IsLessThanOrEqualTo:
          Predicate = Restrictions.Le(propertyPath, value);
          break;
        case FilterOperator.IsLessThan:
          Predicate = Restrictions.Lt(propertyPath, value);
          break;
        // IsContainedIn and any operator not listed fail with the same NotSupportedException
        // message.
        case FilterOperator.IsContainedIn:
          throw new NotSupportedException(string.Format("The method or expression \"{0}\" is not supported.",
                                                        _filterDescriptor.Operator));
        default:
          throw new NotSupportedException(string.Format("The method or expression \"{0}\" is not supported.",
                                                        _filterDescriptor.Operator));
      }
    }

    /// <summary>
    /// Build the predicate when the value is a boolean with substitutes.
    /// </summary>
    /// <remarks>
    /// This method will look up a list of substitutes to compare against.  The bool value of the comparison
    /// will be compared against the value of the substitute.  This is a requirement for comapring against null
    /// instead of "True" or "False".
    /// </remarks>
    private void BuildPredicate(BooleanSubstitutes booleanSubstitutes)
    {
      var propertyPath = _gridPropertyInfo.PropertyPath;
      // Repeats the caller's bool check so the cast below cannot fail if this overload is reached
      // another way.
      Guard.If(!(_originalValue is bool)).Throw<ArgumentException>(string.Format("Property \"{0}.{1}\" was not of type boolean.", typeof(TEntity).Name, propertyPath));

      // Substitutes are looked up for the bool value itself, so true and false each bring their
      // own list of stored strings.
      var substitutes = booleanSubstitutes.GetSubstitutes<TEntity, TViewModel>(_gridPropertyInfo, (bool)_originalValue);

      // Only equality and inequality have a substitute form; ordering and text operators throw
      // here.
      switch (_filterDescriptor.Operator)
      {
        case FilterOperator.IsEqualTo:
          Predicate = GetEqualsBooleanSubstitutePredicate(substitutes, propertyPath);
          break;
        case FilterOperator.IsNotEqualTo:
          Predicate = GetNotEqualsBooleanSubstitutePredicate(substitutes, propertyPath);
          break;
        default:
          throw new NotSupportedException(string.Format("The method or expression \"{0}\" is not supported when the value is a boolean.", _filterDescriptor.Operator));
      }
    }

    /// <summary>
    /// Each substitute becomes an equality, or IS NULL when the substitute is null, joined with Or
    /// so a row matches if it equals any of them. For example substitutes "Y" and null give (prop =
    /// 'Y') OR (prop IS NULL). The null seed lets the first criterion stand alone, and an empty
    /// list yields null.
    /// </summary>
    private static ICriterion GetEqualsBooleanSubstitutePredicate(IEnumerable<string> substitutes, string prop)
    {
      return substitutes.Select(substitute => (substitute != null)
                                                ? Restrictions.Eq(prop, substitute)
                                                : Restrictions.IsNull(prop))
                        .Aggregate((AbstractCriterion)null, (current, expression) =>
                                                            ((object)current == null) ? expression : Restrictions.Or(current, expression));
    }

    /// <summary>
    /// Each substitute becomes a negated match, and these are joined with And, so a row passes only
    /// if it differs from every substitute. A null substitute becomes IS NOT NULL. An empty list gives null.
    /// </summary>
    private static ICriterion GetNotEqualsBooleanSubstitutePredicate(IEnumerable<string> substitutes, string prop)
    {
      // For example substitutes "N" and null give NOT(prop = 'N') AND prop IS NOT NULL.
      return substitutes.Select(substitute => (substitute != null)
                                                ? Restrictions.Not(Restrictions.Eq(prop, substitute))
                                                : Restrictions.IsNotNull(prop))
                        .Aggregate((AbstractCriterion)null, (current, expression) =>
                                                            ((object)current == null) ? expression : Restrictions.And(current, expression));
    }

    /// <summary>
    /// Maps the view-model member name to the entity's property info for this TEntity and
    /// TViewModel pair.
    /// </summary>
    private static GridPropertyInfo GetGridPropertyInfo(string viewModelPropertyName)
    {
      var info = GridModelMapper.GetPropertyMap<TEntity, TViewModel>(viewModelPropertyName);
      Guard.IfIsNull(info).Throw<PropertyNotFoundException>(typeof(TEntity), viewModelPropertyName);
      return info;
    }
  }
}
