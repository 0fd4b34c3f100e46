/*
 * Holds the state and shared steps of a grid's custom binding for one command: a subclass supplies
 * EnsureDataSourceIsProcessed, and BuildGridModel calls it before reading ProcessedDataField,
 * TotalField and AggregatesField into a GridModel. Fluent configuration methods, called before
 * BuildGridModel, record case-insensitive search, projections, null handling, query value
 * resolvers and custom aggregates in protected fields. ApplyGrouping turns a page of view models
 * into nested CustomAggregateFunctionsGroup lists in memory, and CalculateAggregates gives each
 * group aggregates computed from its own rows, pairing view models with EntitiesField by position.
 * GetGridPropertyInfo resolves grid member names through GridModelMapper and is shared with the
 * where-clause classes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using Telerik.Web.Mvc;
using Telerik.Web.Mvc.Infrastructure;
using TelerikMvcGridCustomBindingHelper.Aggregates;
using TelerikMvcGridCustomBindingHelper.Assistance;
using TelerikMvcGridCustomBindingHelper.DynamicQuery;
using TelerikMvcGridCustomBindingHelper.Mapper;
using TelerikMvcGridCustomBindingHelper.Projections;
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper
{
    /// <summary>
    /// Serves a grid's custom binding: a subclass queries its data source for the page, the total and
    /// the aggregates of the grid's command, and BuildGridModel hands them to the grid.
    /// </summary>
    public abstract class BaseGridCustomBindingHelper<TEntity, TViewModel>
        where TEntity : class
        where TViewModel : class
    {
        protected bool IsDataSourceProcessed;
        protected GridCommand CommandField;
        protected string DefaultSortMemberName;
        protected bool IgnoreGroupAggregatesField;
        protected Dictionary<string, object> AggregatesField;
        protected IEnumerable<TViewModel> ViewModelsField;
        protected IEnumerable ProcessedDataField;
        /// <summary>
        /// Kept as long here and narrowed by the int cast in BuildGridModel.
        /// </summary>
        protected long TotalField;
        /// <summary>
        /// Entities of the page; grouping pairs them with the view models by position, and only
        /// when both lists have the same count.
        /// </summary>
        protected IList<TEntity> EntitiesField;
        protected bool UseProjectionsField;
        protected ProjectionsOptionsImpl<TEntity> ProjectionsOptions;
        protected CaseInsensitive<TEntity> CaseInsensitiveField;
        protected bool AcceptNullValuesWhenFilteringField;
        protected ValueResolvers QueryValueResolvers = new ValueResolvers();
        /// <summary>
        /// When set, answers every Custom aggregate of the groups ahead of the two delegate
        /// functions.
        /// </summary>
        protected CustomAggregateFunctionBase InheritedClassCustomAggregateCalculatorField;

        /// <summary>
        /// Set only by the bool overload of UseCaseInsensitiveSearch; makes BuildGroups compare
        /// string keys ignoring case.
        /// </summary>
        private bool _caseInsensitiveGrouping;
        private Func<IQueryable<TEntity>, object> _entitiesCustomAggregateFunction;
        private Func<IQueryable<TViewModel>, object> _viewModelsCustomAggregateFunction;

        protected BaseGridCustomBindingHelper(GridCommand command, string defaultSortMemberName)
        {
            // Held by reference: AddCustomAggregate adds to this command's Aggregates list.
            CommandField = command;
            DefaultSortMemberName = defaultSortMemberName;
        }

        protected abstract void EnsureDataSourceIsProcessed();

        /// <summary>
        /// What a grid action returns: the page (or its groups), the total and the aggregates.
        /// </summary>
        public GridModel BuildGridModel()
        {
            // Runs first, so the three fields read next hold whatever the subclass leaves in them.
            EnsureDataSourceIsProcessed();
            return new GridModel { Data = ProcessedDataField, Total = (int)TotalField, Aggregates = AggregatesField };
        }

        /// <summary>
        /// The map of a grid member; throws when the member maps to nothing.
        /// </summary>
        protected internal static GridPropertyInfo GetGridPropertyInfo(string member)
        {
            // Static so the where-clause classes resolve filter members through the same
            // GridModelMapper map; a null map becomes an ArgumentException naming both types.
            var info = GridModelMapper.GetPropertyMap<TEntity, TViewModel>(member);
            if (info == null)
                throw new ArgumentException(string.Format("The grid member \"{0}\" of {1} maps to no property of {2}.", member, typeof(TViewModel).Name, typeof(TEntity).Name), "member");
            return info;
        }

        protected void ApplyDefaultSorting(GridCommand command, string defaultSortMemberName)
        {
            // Adds the default only when the grid sent no sort at all; a command already sorted by
            // Product keeps that sort, and a blank default name adds nothing.
            if (!command.SortDescriptors.Any() && defaultSortMemberName.IsNotNullOrWhiteSpace())
                command.SortDescriptors.Add(new SortDescriptor { Member = defaultSortMemberName, SortDirection = ListSortDirection.Ascending });
        }

        #region Grouping

        /// <summary>
        /// The page's view models as they are, or, with group descriptors, a list of
        /// CustomAggregateFunctionsGroup nested for each further descriptor, in the order of the page.
        /// </summary>
        protected IEnumerable ApplyGrouping(IEnumerable<TViewModel> viewModels, IList<GroupDescriptor> groupDescriptors)
        {
            // Without grouping the view models come back as given, not wrapped in groups.
            if (!groupDescriptors.Any())
                return viewModels;

            var items = viewModels.ToList();
            // Entities pair with view models by index, so a count mismatch drops them all and
            // every row gets a null entity instead.
            var entities = EntitiesField != null && EntitiesField.Count == items.Count ? EntitiesField : null;
            var rows = items.Select((x, i) => new KeyValuePair<TViewModel, TEntity>(x, entities == null ? null : entities[i]));
            return BuildGroups(rows, groupDescriptors, 0);
        }

        private List<AggregateFunctionsGroup> BuildGroups(IEnumerable<KeyValuePair<TViewModel, TEntity>> rows, IList<GroupDescriptor> groupDescriptors, int level)
        {
            var descriptor = groupDescriptors[level];
            // Keys are read from the view model's public property named by the member, matched
            // with exact case.
            var property = typeof(TViewModel).GetProperty(descriptor.Member);
            // With two descriptors, level 0 groups hold subgroups and level 1 groups hold rows.
            var hasSubgroups = level < groupDescriptors.Count - 1;
            // A null comparer makes GroupBy use default equality; ignoring case, "Ann" and "ANN"
            // fall into one group keyed by whichever came first.
            IEqualityComparer<object> comparer = _caseInsensitiveGrouping ? new IgnoreCaseComparer() : null;

            // GroupBy keeps the order in which keys first appear and the rows' order within each
            // group, so groups follow the page's order.
            return rows.GroupBy(x => property.GetValue(x.Key, null), comparer)
                       .Select(group => (AggregateFunctionsGroup)new CustomAggregateFunctionsGroup
                       {
                           Key = group.Key,
                           Member = descriptor.Member,
                           HasSubgroups = hasSubgroups,
                           Items = hasSubgroups ? (IEnumerable)BuildGroups(group, groupDescriptors, level + 1) : group.Select(x => x.Key).ToList(),
                           Aggregates = CalculateAggregates(group.ToList(), descriptor, group.Key)
                       })
                       .ToList();
        }

        /// <summary>
        /// The group's aggregates, computed in memory over its own rows, in the shape of the grid's
        /// aggregates: member -> (method -> value).
        /// </summary>
        private Dictionary<string, object> CalculateAggregates(IList<KeyValuePair<TViewModel, TEntity>> rows, GroupDescriptor descriptor, object key)
        {
            var values = new Dictionary<string, AggregatesContainer>();
            var viewModels = rows.Select(x => x.Key).ToList();
            // Entities are passed on only when every row has one; otherwise custom functions get
            // null or fall back to the view models.
            var entities = rows.All(x => x.Value != null) ? rows.Select(x => x.Value).ToList() : null;

            foreach (var function in descriptor.AggregateFunctions)
            {
                // Names must match the enum exactly, as "Sum"; any other name throws.
                var method = (AggregateMethod)Enum.Parse(typeof(AggregateMethod), function.AggregateMethodName);
                object value;
                if (method == AggregateMethod.Custom)
                {
                    // Precedence for Custom: the inherited calculator, then the entity function if
                    // this group has entities, then the view-model function; with none of them the
                    // method gets no entry.
                    if (InheritedClassCustomAggregateCalculatorField != null)
                        value = InheritedClassCustomAggregateCalculatorField.GetValueFromGroup(viewModels, entities, key, GetGridPropertyInfo(descriptor.Member).PropertyPath);
                    else if (_entitiesCustomAggregateFunction != null && entities != null)
                        value = _entitiesCustomAggregateFunction(entities.AsQueryable());
                    else if (_viewModelsCustomAggregateFunction != null)
                        value = _viewModelsCustomAggregateFunction(viewModels.AsQueryable());
                    else
                        continue;
                }
                else
                {
                    var property = typeof(TViewModel).GetProperty(function.SourceField);
                    // Null values are dropped first, so they count in none of the results.
                    var fieldValues = viewModels.Select(x => property.GetValue(x, null)).Where(x => x != null).ToList();
                    switch (method)
                    {
                        case AggregateMethod.Sum:
                            // Summed as decimal whatever the source type: quantities 4 and 2 give
                            // 6; an empty group gives 0.
                            value = fieldValues.Sum(x => Convert.ToDecimal(x));
                            break;
                        case AggregateMethod.Count:
                            value = (long)fieldValues.Count;
                            break;
                        case AggregateMethod.Average:
                            // Prices 1.50 and 2.00 average to 1.75; with no values the result is
                            // null rather than an exception.
                            value = fieldValues.Any() ? fieldValues.Average(x => Convert.ToDecimal(x)) : (decimal?)null;
                            break;
                        case AggregateMethod.Min:
                            // Min and Max compare the boxed values with the default comparer and
                            // return one of them in its own type, so the source values must be
                            // comparable with each other.
                            value = fieldValues.Any() ? fieldValues.Min() : null;
                            break;
                        // Only Max reaches here, as Custom is handled above.
                        default:
                            value = fieldValues.Any() ? fieldValues.Max() : null;
                            break;
                    }
                }
                // Functions on one source field share a container, one entry per method; a
                // repeated method overwrites the earlier value.
                values.Push(function.SourceField, value, method);
            }

            // E.g. Quantity -> { sum: 6, count: 2 }, the shape the grid reads.
            return values.ToDictionary(x => x.Key, x => x.Value.GetValues());
        }

        /// <summary>
        /// The grid's filters plus "group member == group key".
        /// </summary>
        protected IList<IFilterDescriptor> BuildGroupFilterDescriptors(IGroup group, IList<GroupDescriptor> groupDescriptors, IList<IFilterDescriptor> filterDescriptors)
        {
            // Copies the filters so the caller's list is untouched, then appends member == key;
            // for the Ann group of CustomerName this adds CustomerName IsEqualTo "Ann".
            return new List<IFilterDescriptor>(filterDescriptors)
            {
                new FilterDescriptor { Member = group.Member, Operator = FilterOperator.IsEqualTo, Value = group.Key }
            };
        }

        /// <summary>
        /// The aggregate functions of the groups, each once.
        /// </summary>
        protected IEnumerable<AggregateDescriptor> BuildGroupAggregateDescriptors(IList<GroupDescriptor> groupDescriptors)
        {
            // Deduplicates on source field and method name: Quantity Sum on two group levels
            // yields one descriptor, keeping the first function, with the source field as Member.
            return groupDescriptors.SelectMany(x => x.AggregateFunctions)
                                   .GroupBy(x => new { x.SourceField, x.AggregateMethodName })
                                   .Select(x => new AggregateDescriptor { Member = x.Key.SourceField, Aggregates = { x.First() } })
                                   .ToList();
        }

        /// <summary>
        /// Strings are equal ignoring case, using OrdinalIgnoreCase for both Equals and GetHashCode
        /// so GroupBy hashes equal keys alike; other values use default equality, and null hashes
        /// to 0.
        /// </summary>
        private class IgnoreCaseComparer : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y)
            {
                return x is string && y is string
                           ? string.Equals((string)x, (string)y, StringComparison.OrdinalIgnoreCase)
                           : object.Equals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return obj is string ? StringComparer.OrdinalIgnoreCase.GetHashCode(obj) : obj == null ? 0 : obj.GetHashCode();
            }
        }

        #endregion

        #region Configurations

        /// <summary>
        /// One resolver per view-model member, keyed by the expression's member name; a second
        /// registration for the same member replaces the first.
        /// </summary>
        public BaseGridCustomBindingHelper<TEntity, TViewModel> AddValueResolver<TQueryValueResolver>(Expression<Func<TViewModel, object>> viewModelProperty)
            where TQueryValueResolver : class, IQueryValueResolver
        {
            QueryValueResolvers.Add(Reflector.GetMemberName(viewModelProperty), (IQueryValueResolver)ObjectFactory.Create(typeof(TQueryValueResolver)));
            return this;
        }

        public BaseGridCustomBindingHelper<TEntity, TViewModel> AddValueResolver<TQueryValueResolver>()
            where TQueryValueResolver : class, IQueryValueResolver
        {
            return AddValueResolver((IQueryValueResolver)ObjectFactory.Create(typeof(TQueryValueResolver)));
        }

        /// <summary>
        /// A null member registers it for every member without its own resolver; such resolvers run
        /// in order of registration, each on the previous result.
        /// </summary>
        public BaseGridCustomBindingHelper<TEntity, TViewModel> AddValueResolver(IQueryValueResolver queryValueResolver)
        {
            QueryValueResolvers.Add(null, queryValueResolver);
            return this;
        }

        /// <summary>
        /// Server filters on strings ignore case; with true, so does the grouping of string keys in memory.
        /// </summary>
        public BaseGridCustomBindingHelper<TEntity, TViewModel> UseCaseInsensitiveSearch(bool useCaseInsensitiveSearchOnBothClientAndServerSide = true)
        {
            // Every property is searched case-insensitively on the server; the flag decides
            // whether in-memory grouping follows.
            CaseInsensitiveField = new CaseInsensitive<TEntity>(true);
            _caseInsensitiveGrouping = useCaseInsensitiveSearchOnBothClientAndServerSide;
            return this;
        }

        /// <summary>
        /// Server filters ignore case on the properties that the options name only.
        /// </summary>
        public BaseGridCustomBindingHelper<TEntity, TViewModel> UseCaseInsensitiveSearch(Action<ICaseOptions<TEntity>> caseOptions)
        {
            // Only the named properties; the options run at once, and the grouping flag stays as
            // it was.
            CaseInsensitiveField = new CaseInsensitive<TEntity>(false);
            caseOptions(CaseInsensitiveField);
            return this;
        }

        /// <summary>
        /// Loads the page with only the entity properties that the view model's members map to.
        /// </summary>
        public BaseGridCustomBindingHelper<TEntity, TViewModel> UseProjections(Action<ProjectionsOptions<TEntity>> options = null)
        {
            // The options run once, right away, on a fresh ProjectionsOptionsImpl that replaces
            // any earlier one.
            UseProjectionsField = true;
            ProjectionsOptions = new ProjectionsOptionsImpl<TEntity>();
            if (options != null)
                options(ProjectionsOptions);
            return this;
        }

        /// <summary>
        /// A filter on a null value also matches the member's null substitutes.
        /// </summary>
        public BaseGridCustomBindingHelper<TEntity, TViewModel> AcceptNullValuesWhenFiltering(bool accept = true)
        {
            AcceptNullValuesWhenFilteringField = accept;
            return this;
        }

        /// <summary>
        /// The groups get no aggregate functions beyond those the grid gives them.
        /// </summary>
        public BaseGridCustomBindingHelper<TEntity, TViewModel> IgnoreGroupAggregates(bool ignore = true)
        {
            IgnoreGroupAggregatesField = ignore;
            return this;
        }

        #endregion

        #region Custom aggregate functions

        protected BaseGridCustomBindingHelper<TEntity, TViewModel> AddAggregateFunctionBase<TAggregateFunction>(Expression<Func<TViewModel, object>> targetProperty)
            where TAggregateFunction : CustomAggregateFunctionBase, new()
        {
            // There is one calculator field: each call replaces the calculator while adding
            // another Custom descriptor, so the last calculator answers all of them.
            InheritedClassCustomAggregateCalculatorField = new TAggregateFunction();
            return AddCustomAggregate(targetProperty);
        }

        protected BaseGridCustomBindingHelper<TEntity, TViewModel> AddAggregateFunctionBase(Expression<Func<TViewModel, object>> targetProperty,
            Func<IQueryable<TEntity>, object> entitiesFunction, Func<IQueryable<TViewModel>, object> viewModelsFunction)
        {
            // Replaces both delegates from any earlier call; a null one is skipped by
            // CalculateAggregates.
            _entitiesCustomAggregateFunction = entitiesFunction;
            _viewModelsCustomAggregateFunction = viewModelsFunction;
            return AddCustomAggregate(targetProperty);
        }

        /// <summary>
        /// Adds the "Custom" aggregate of the target member to the grid's aggregates.
        /// </summary>
        private BaseGridCustomBindingHelper<TEntity, TViewModel> AddCustomAggregate(Expression<Func<TViewModel, object>> targetProperty)
        {
            var member = Reflector.GetMemberName(targetProperty);
            // SourceField is the member and the method name is "Custom", which CalculateAggregates
            // parses to AggregateMethod.Custom.
            CommandField.Aggregates.Add(new AggregateDescriptor
            {
                Member = member,
                Aggregates = { new AggregateFunction { SourceField = member, AggregateMethodName = AggregateMethod.Custom.ToString() } }
            });
            return this;
        }

        public abstract class CustomAggregateFunctionBase
        {
            /// <summary>
            /// Gets the group's view models, its entities or null when not every row has one, the
            /// group key, and the property path the group member maps to.
            /// </summary>
            protected internal abstract object GetValueFromGroup(IEnumerable<TViewModel> viewModelsGroup, IList<TEntity> sourceEntities, object groupKeyValue, string groupKeyName);
        }

        #endregion
    }
}
