using System.Collections.Generic;
using System.Linq;
using Telerik.Web.Mvc;
using TelerikMvcGridCustomBindingHelper.Mapper;
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.DynamicQuery
{
    /// <summary>
    /// One grid filter turned into a predicate of the ORM's kind, or several merged through AndAlso
    /// and OrElse. The filtering constructor picks the BuildPredicate method for the filter.
    /// </summary>
    public abstract class BaseDynamicWhereClause<TEntity, TViewModel, TPredicate>
        where TEntity : class
        where TViewModel : class
        where TPredicate : class
    {
        private readonly List<string> _propertiesPaths = new List<string>();

        protected BaseDynamicWhereClause()
        {
        }

        protected BaseDynamicWhereClause(FilterDescriptor filterDescriptor, CaseInsensitive<TEntity> caseInsensitive, bool acceptNullValuesWhenFiltering, ValueResolvers valueResolvers)
        {
            InnerFilterDescriptor = filterDescriptor;
            GridPropertyInfo = BaseGridCustomBindingHelper<TEntity, TViewModel>.GetGridPropertyInfo(filterDescriptor.Member);
            TargetProperty = GridPropertyInfo.PropertyPath;
            _propertiesPaths.AddRange(GridPropertyInfo.GetPropertiesPaths());

            var value = valueResolvers == null ? filterDescriptor.Value : valueResolvers.Resolve(filterDescriptor.Member, filterDescriptor.Value);
            var hasBooleanSubstitutes = GridPropertyInfo.TrueSubstitutes != null;
            try
            {
                ConvertedValue = value.ChangeType(hasBooleanSubstitutes ? typeof(bool) : GridPropertyInfo.PropertyType);
            }
            catch
            {
                // A value that is no bool reaches BuildPredicateWithBooleanSubstitutes as it is, which rejects it.
                if (!hasBooleanSubstitutes)
                    throw;
                ConvertedValue = value;
            }

            if (hasBooleanSubstitutes)
                Predicate = BuildPredicateWithBooleanSubstitutes(ConvertedValue is bool && (bool)ConvertedValue ? GridPropertyInfo.TrueSubstitutes : GridPropertyInfo.FalseSubstitutes);
            else if (ConvertedValue is string && caseInsensitive != null && caseInsensitive.IsCaseInsensitive(TargetProperty))
                Predicate = BuildPredicateCaseInsensitive((string)ConvertedValue);
            else
                Predicate = BuildPredicateCaseSensitive(ConvertedValue);

            if (acceptNullValuesWhenFiltering && ConvertedValue == null)
                Predicate = BuildPredicateThatAcceptNullValues(GridPropertyInfo.NullSubstitute, InnerFilterDescriptor.Operator == FilterOperator.IsNotEqualTo);
        }

        public TPredicate Predicate { get; private set; }

        /// <summary>
        /// The entity property paths the predicate filters on, those inside custom expressions included.
        /// </summary>
        internal IEnumerable<string> PropertiesPaths
        {
            get { return _propertiesPaths; }
        }

        /// <summary>The entity property path, or null for a member mapped to a custom expression.</summary>
        protected string TargetProperty { get; private set; }

        protected GridPropertyInfo GridPropertyInfo { get; private set; }

        protected FilterDescriptor InnerFilterDescriptor { get; private set; }

        protected object ConvertedValue { get; private set; }

        /// <summary>
        /// A null value can only be tested for equality: every operator but IsNotEqualTo becomes IsEqualTo.
        /// </summary>
        protected void EnforceEqualityOperator()
        {
            if (InnerFilterDescriptor.Operator != FilterOperator.IsNotEqualTo)
                InnerFilterDescriptor.Operator = FilterOperator.IsEqualTo;
        }

        public virtual bool HasFilters()
        {
            return Predicate != null;
        }

        protected void MergePredicateFrom(BaseDynamicWhereClause<TEntity, TViewModel, TPredicate> other, bool orElse)
        {
            Predicate = orElse ? OrElse(Predicate, other.Predicate) : AndAlso(Predicate, other.Predicate);
            _propertiesPaths.AddRange(other._propertiesPaths.Except(_propertiesPaths).ToList());
            // A clause made empty to merge others into takes the map of the first, so that
            // HasFilters can read its property projection.
            if (GridPropertyInfo == null)
            {
                GridPropertyInfo = other.GridPropertyInfo;
                TargetProperty = other.TargetProperty;
            }
        }

        protected abstract TPredicate OrElse(TPredicate left, TPredicate right);

        protected abstract TPredicate AndAlso(TPredicate left, TPredicate right);

        protected abstract TPredicate BuildPredicateCaseSensitive(object value);

        protected abstract TPredicate BuildPredicateCaseInsensitive(string value);

        protected abstract TPredicate BuildPredicateThatAcceptNullValues(INullSubstitute nullSubstitutes, bool useNotEquals);

        protected abstract TPredicate BuildPredicateWithBooleanSubstitutes(IEnumerable<object> booleanSubstitutes);
    }
}
