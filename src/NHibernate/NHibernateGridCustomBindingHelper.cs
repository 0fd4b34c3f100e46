/*
 * Answers a Telerik MVC grid command (filters, sorts, page, groups and aggregates) with an
 * NHibernate QueryOver over entities, then maps the entities to view models.
 * EnsureDataSourceIsProcessed does the work once per instance inside a transaction: it sets up the
 * row count and the aggregates on a separate count query, adds filtering, sorting and paging to
 * the main query, lists and maps the page, groups the view models in memory, and then queries
 * aggregates again for the first and last groups. Filter descriptors become a dynamic where
 * clause, with nested composites handled recursively. The configuration methods return this
 * derived type so calls can be chained. Custom aggregates come either from a QueryOver delegate or
 * from nested subclasses that give both a database future and an in-memory value for a group.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using TelerikMvcGridCustomBindingHelper.Aggregates;
using Telerik.Web.Mvc;
using Telerik.Web.Mvc.Infrastructure;
using TelerikMvcGridCustomBindingHelper.Mapper;
using TelerikMvcGridCustomBindingHelper.NHibernate.Assistance;
using TelerikMvcGridCustomBindingHelper.NHibernate.DynamicQuery;
using TelerikMvcGridCustomBindingHelper.NHibernate.ORMIntegration;
using TelerikMvcGridCustomBindingHelper.NHibernate.Projections;
using TelerikMvcGridCustomBindingHelper.NHibernate.Util;
using TelerikMvcGridCustomBindingHelper.Util;
using SortDescriptor = Telerik.Web.Mvc.SortDescriptor;
using NHibernate.Type;
using TelerikMvcGridCustomBindingHelper.NHibernate.Aggregates;
using TelerikMvcGridCustomBindingHelper.Assistance;
using Expression = System.Linq.Expressions.Expression;

// ReSharper disable PossibleMultipleEnumeration

namespace TelerikMvcGridCustomBindingHelper.NHibernate
{
    /// <summary>
    /// Results go into inherited fields (EntitiesField, ViewModelsField, ProcessedDataField,
    /// AggregatesField, TotalField) on the first EnsureDataSourceIsProcessed call.
    /// IsDataSourceProcessed turns later calls into no-ops. The flag is set even when processing
    /// throws, so a failed run is not tried again.
    /// </summary>
    public class NHibernateGridCustomBindingHelper<TEntity, TViewModel>
        : BaseGridCustomBindingHelper<TEntity, TViewModel>
        where TEntity : class
        where TViewModel : class
    {
        /// <summary>
        /// Main query that gets filters, sorts and paging. When null, each processing run takes a
        /// fresh QueryOver from the integration holder instead.
        /// </summary>
        private readonly IQueryOver<TEntity, TEntity> _dataSource;
		/// <summary>
		/// Query for the total and the aggregates. When null, processing uses a clone of the main
		/// query, taken before filtering, sorting and paging are added to it.
		/// </summary>
		private readonly IQueryOver<TEntity, TEntity> _dataSourceToCount;
        /// <summary>
        /// One delegate for the whole helper, so the last AddAggregateFunction call that sets it
        /// wins for every "Custom" aggregate. When set, it is used before an inherited
        /// CustomAggregateFunction. It is always invoked on a clone of the aggregate query.
        /// </summary>
        private Func<IQueryOver<TEntity, TEntity>, IFutureValue<object>> _queryOverExpressionCustomAggregateFunction;

        /// <summary>
        /// defaultSortMemberName goes to the base class, and ApplyDefaultSorting reads it back
        /// through DefaultSortMemberName.
        /// </summary>
        public NHibernateGridCustomBindingHelper(GridCommand command, IQueryOver<TEntity, TEntity> dataSource, IQueryOver<TEntity, TEntity> dataSourceToCount, string defaultSortMemberName = null)
            : base(command, defaultSortMemberName)
        {
            _dataSource = dataSource;
			_dataSourceToCount = dataSourceToCount;
        }
		
        /// <summary>
        /// Has no separate count query, so the count and the aggregates run on a clone of
        /// dataSource.
        /// </summary>
        public NHibernateGridCustomBindingHelper(GridCommand command, IQueryOver<TEntity, TEntity> dataSource)
            : this(command, dataSource, null, null)
        {
        }
		
        /// <summary>
        /// Has neither query, so everything runs on a QueryOver created by the integration holder
        /// during processing.
        /// </summary>
        public NHibernateGridCustomBindingHelper(GridCommand command)
            : this(command, null, null, null)
        {
        }

        /// <summary>
        /// The order matters. The count query is cloned before the main query is filtered, sorted
        /// or paged, so the total and the aggregates cover all matching rows and not only one page.
        /// Grouping needs the mapped page, and the total is read last.
        /// </summary>
        protected override void EnsureDataSourceIsProcessed()
        {
            if (IsDataSourceProcessed)
                return;

            // The holder is disposed after either the commit or the rollback.
            using (var integration = new NHibernateIntegrationHolder())
            {
                try
                {
                    integration.BeginTransaction();
                    var queryOverToUse = _dataSource ?? integration.QueryOver<TEntity>();

                    // Skipped when group aggregates are ignored. It must run before
                    // ApplyAggregates reads CommandField.Aggregates on the next lines.
                    if (!IgnoreGroupAggregatesField)
                        AggregatesBuilder.CreateAggregates(CommandField.GroupDescriptors, CommandField.Aggregates);

					// Cloning keeps the sorting and paging added later to queryOverToUse off the
					// count query. Because this value is never null here, ApplyTotal always takes
					// its filtering branch from this call.
					var queryOverToCount = _dataSourceToCount ?? queryOverToUse.Clone();
                    var totalFutureValue = ApplyTotal(queryOverToCount, queryOverToUse, CommandField);
                    // The total's future is passed as reusableCount, so "Count" aggregates reuse
                    // the row count instead of adding another query.
                    AggregatesField = ApplyAggregates(queryOverToCount, CommandField.Aggregates, totalFutureValue);

                    queryOverToUse = ApplyFiltering(queryOverToUse, CommandField.FilterDescriptors);
                    ApplyDefaultSorting(CommandField, DefaultSortMemberName);
                    queryOverToUse = ApplySorting(queryOverToUse, CommandField.SortDescriptors, CommandField.GroupDescriptors);
                    queryOverToUse = ApplyPaging(queryOverToUse, CommandField.Page, CommandField.PageSize);

                    // Listing here executes the paged query. ConvertEntitiesToViewModels also
                    // stores the raw entities in EntitiesField.
                    ViewModelsField = ConvertEntitiesToViewModels(queryOverToUse);
                    // Grouping works in memory on the current page's view models only.
                    var groups = ApplyGrouping(ViewModelsField, CommandField.GroupDescriptors);
                    // Only the first and last groups get aggregates queried from the database,
                    // filtered to each group's key and the grid filters. The other groups keep
                    // what ApplyGrouping produced.
                    ProcessedDataField = FixFirstAndLastGroupAggregates(queryOverToCount, groups, CommandField.GroupDescriptors, CommandField.FilterDescriptors);

                    // Reading Value runs the row-count future. The object result is converted with
                    // ChangeType and then unboxed as long.
                    TotalField = (long)totalFutureValue.Value.ChangeType(typeof(long));
                    integration.CommitTransaction();
                }
                catch
                {
                    integration.RollBackTransaction();
                    // A bare throw rethrows the original exception after the rollback, with its
                    // stack trace.
                    throw;
                }
                finally
                {
                    IsDataSourceProcessed = true;
                }
            }
        }

        /// <summary>
        /// With projections on, only the columns configured by ProjectionsOptions for TViewModel
        /// are selected into entities. Otherwise whole entities are listed. Either way the list is
        /// kept in EntitiesField before mapping.
        /// </summary>
        private IEnumerable<TViewModel> ConvertEntitiesToViewModels(IQueryOver<TEntity, TEntity> data)
        {
            EntitiesField = UseProjectionsField
                                ? data.Project<TEntity>(ProjectionsOptions).From<TViewModel>().ToList()
                                : data.List();

            return GridModelMapper.Map<TEntity, TViewModel>(EntitiesField);
        }

        /// <summary>
        /// Groups are returned unchanged when they are not an IList of AggregateFunctionsGroup.
        /// Otherwise each group whose aggregates are replaced must be a
        /// CustomAggregateFunctionsGroup, or the cast throws InvalidCastException. With one group,
        /// only the first branch runs, because that group is both the first and the last.
        /// </summary>
        private IEnumerable FixFirstAndLastGroupAggregates(IQueryOver<TEntity> queryable, 
                                                           IEnumerable groups, 
                                                           IList<GroupDescriptor> groupDescriptors, 
                                                           IList<IFilterDescriptor> filterDescriptors)
        {
            var groupsList = groups as IList<AggregateFunctionsGroup>;
            if (groupsList == null)
                return groups;

            if (groupsList.Count >= 1)
            {
                var firstGroup = groupsList.First();
                ((CustomAggregateFunctionsGroup)groupsList.First()).Aggregates = GetAggregatesForGroup(queryable, firstGroup, groupDescriptors, filterDescriptors);
            }

            if (groupsList.Count >= 2)
            {
                var lastGroup = groupsList.Last();
                ((CustomAggregateFunctionsGroup)groupsList.Last()).Aggregates = GetAggregatesForGroup(queryable, lastGroup, groupDescriptors, filterDescriptors);
            }

            return groupsList;
        }

        /// <summary>
        /// Aggregates for one group, computed on the count query narrowed to the group's key and
        /// the grid filters.
        /// </summary>
        private Dictionary<string, object> GetAggregatesForGroup(
            IQueryOver<TEntity> queryOver, IGroup group, IList<GroupDescriptor> groupDescriptors, IList<IFilterDescriptor> filterDescriptors)
        {
            var filters = BuildGroupFilterDescriptors(group, groupDescriptors, filterDescriptors);
            // The clone stops the filters for the first group from piling up on the shared count
            // query before the last group's query is built.
            var queryOverToUse = ApplyFiltering(queryOver.Clone(), filters);
            var aggregateDescriptors = BuildGroupAggregateDescriptors(groupDescriptors);

            return ApplyAggregates(queryOverToUse, aggregateDescriptors);
        }

        /// <summary>
        /// Builds one database aggregate per requested function, then reads all of their values.
        /// Method names other than the six handled below are skipped without error.
        /// </summary>
        private Dictionary<string, object> ApplyAggregates(IQueryOver<TEntity, TEntity> queryOver,
            IEnumerable<AggregateDescriptor> aggregateDescriptors, IFutureValue<object> reusableCount = null)
        {
            var customAggregatesContainers = new List<CustomAggregatesContainer>();
            string aggregateProperty;

            // Flattens every function of every descriptor. For example, Sum and Max on Price give
            // two entries that share the source field Price.
            foreach (var aggregate in aggregateDescriptors.SelectMany(x => x.Aggregates))
            {
                var property = aggregate.SourceField;

                try
                {
                    // A dotted path such as Customer.Name first joins the association through
                    // CreateCriteria with its alias, then is rewritten into the property name that
                    // the criteria use.
                    aggregateProperty = GetGridPropertyInfo(property).PropertyPath;
                    if (aggregateProperty.Contains('.'))
                        queryOver.CreateCriteria(Generator.GetCriteriaAliasFor(aggregateProperty));
                    aggregateProperty = Generator.GetCriteriaPropertyFor(aggregateProperty);
                }
                catch
                {
                    // When the grid property can't be resolved, the raw source field name goes
                    // straight to the aggregate.
                    aggregateProperty = property;
                }

                switch (aggregate.AggregateMethodName)
                {
                    case "Sum":
                        var sum = AggregatesHelper.Sum<TEntity>(aggregateProperty, queryOver);
                        customAggregatesContainers.Add(new CustomAggregatesContainer(property, sum, AggregateMethod.Sum));
                        break;
                    case "Count":
                        // The first Count either uses the given total or creates a count future.
                        // Every later Count in the same call shares that one value, whatever
                        // property it names.
                        reusableCount = reusableCount ?? AggregatesHelper.Count<TEntity>(aggregateProperty, queryOver);
                        customAggregatesContainers.Add(new CustomAggregatesContainer(property, reusableCount, AggregateMethod.Count));
                        break;
                    case "Average":
                        var avg = AggregatesHelper.Avg<TEntity>(aggregateProperty, queryOver);
                        customAggregatesContainers.Add(new CustomAggregatesContainer(property, avg, AggregateMethod.Average));
                        break;
                    case "Min":
                        var min = AggregatesHelper.Min<TEntity>(aggregateProperty, queryOver);
                        customAggregatesContainers.Add(new CustomAggregatesContainer(property, min, AggregateMethod.Min));
                        break;
                    case "Max":
                        var max = AggregatesHelper.Max<TEntity>(aggregateProperty, queryOver);
                        customAggregatesContainers.Add(new CustomAggregatesContainer(property, max, AggregateMethod.Max));
                        break;
                    // The delegate comes first, then an inherited aggregate class. With neither,
                    // the Custom aggregate adds no entry.
                    case "Custom":
                        if (_queryOverExpressionCustomAggregateFunction != null)
                        {
                            customAggregatesContainers.Add(new CustomAggregatesContainer(property, _queryOverExpressionCustomAggregateFunction.Invoke(queryOver.Clone()), AggregateMethod.Custom)); 
                        }
                        else if (InheritedClassCustomAggregateCalculatorField != null)
                        {
                            customAggregatesContainers.Add(new CustomAggregatesContainer(property, ((CustomAggregateFunction)InheritedClassCustomAggregateCalculatorField).GetValue(queryOver.Clone()), AggregateMethod.Custom));
                        }
                        break;
                }
            }

            // Push merges the containers by property, so several functions on one property end up
            // in one AggregatesContainer. Reading FutureValue.Value is what executes each
            // aggregate.
            var values = new Dictionary<string, global::TelerikMvcGridCustomBindingHelper.Aggregates.AggregatesContainer>();

            foreach (var container in customAggregatesContainers)
                values.Push(container.Property, container.FutureValue.Value, container.AggregateMethod);

            return values.ToDictionary(x => x.Key, x => x.Value.GetValues());
        }

        #region Configurations

        /// <summary>
        /// Hides the base method only to return this derived type, so configuration calls can chain
        /// on the NHibernate helper.
        /// </summary>
        public new NHibernateGridCustomBindingHelper<TEntity, TViewModel> AddValueResolver<TQueryValueResolver>(Expression<Func<TViewModel, object>> viewModelProperty) where TQueryValueResolver : class, IQueryValueResolver
        {
            return (NHibernateGridCustomBindingHelper<TEntity, TViewModel>)base.AddValueResolver<TQueryValueResolver>(viewModelProperty);
        }

        public new NHibernateGridCustomBindingHelper<TEntity, TViewModel> AddValueResolver<TQueryValueResolver>() where TQueryValueResolver : class, IQueryValueResolver
        {
            return (NHibernateGridCustomBindingHelper<TEntity, TViewModel>)base.AddValueResolver<TQueryValueResolver>();
        }

        public new NHibernateGridCustomBindingHelper<TEntity, TViewModel> AddValueResolver(IQueryValueResolver queryValueResolver)
        {
            return (NHibernateGridCustomBindingHelper<TEntity, TViewModel>)base.AddValueResolver(queryValueResolver);
        }

        public new NHibernateGridCustomBindingHelper<TEntity, TViewModel> UseCaseInsensitiveSearch(bool useCaseInsensitiveSearchOnBothClientAndServerSide = true)
        {
            return (NHibernateGridCustomBindingHelper<TEntity, TViewModel>)base.UseCaseInsensitiveSearch(useCaseInsensitiveSearchOnBothClientAndServerSide);
        }

        public new NHibernateGridCustomBindingHelper<TEntity, TViewModel> UseCaseInsensitiveSearch(Action<ICaseOptions<TEntity>> caseOptions)
        {
            return (NHibernateGridCustomBindingHelper<TEntity, TViewModel>)base.UseCaseInsensitiveSearch(caseOptions);
        }

        #endregion

        #region Custom aggregate function methods

        /// <summary>
        /// Registers a CustomAggregateFunction subclass through the base. "Custom" aggregates later
        /// use it through InheritedClassCustomAggregateCalculatorField when no delegate is set.
        /// </summary>
        public new NHibernateGridCustomBindingHelper<TEntity, TViewModel> AddAggregateFunction<TAggregateFunction>(Expression<Func<TViewModel, object>> targetProperty)
            where TAggregateFunction : CustomAggregateFunction, new()
        {
            return (NHibernateGridCustomBindingHelper<TEntity, TViewModel>)AddAggregateFunctionBase<TAggregateFunction>(targetProperty);
        }

        /// <summary>
        /// The QueryOver delegate is kept for server-side aggregates. The queryable function goes
        /// to the base registration, with a null view-model function.
        /// </summary>
        public NHibernateGridCustomBindingHelper<TEntity, TViewModel> AddAggregateFunction(Expression<Func<TViewModel, object>> targetProperty, Func<IQueryOver<TEntity>, IFutureValue<object>> queryOverfunction, Func<IQueryable<TEntity>, object> queryablefunction)
        {
            _queryOverExpressionCustomAggregateFunction = queryOverfunction;
            return (NHibernateGridCustomBindingHelper<TEntity, TViewModel>)AddAggregateFunctionBase(targetProperty, queryablefunction, (Func<IQueryable<TViewModel>, object>)null);
        }
		
        public NHibernateGridCustomBindingHelper<TEntity, TViewModel> AddAggregateFunction(Expression<Func<TViewModel, object>> targetProperty, Expression<Func<IQueryOver<TEntity, TEntity>, IFutureValue<object>>> queryOverfunction)
        {
            // The compiled delegate serves database aggregates. The same expression is also
            // converted by PredicateConverter into a queryable form and registered with the base.
            _queryOverExpressionCustomAggregateFunction = queryOverfunction.Compile(); 
            var queryableConvertedExpression = PredicateConverter.TryConvert(queryOverfunction);
            return (NHibernateGridCustomBindingHelper<TEntity, TViewModel>)AddAggregateFunctionBase(targetProperty, queryableConvertedExpression, (Func<IQueryable<TViewModel>, object>)null);
        }

        /// <summary>
        /// Base for custom aggregates that are computed in memory for a group and also as a
        /// database future. The internal fields carry the group context into the abstract overload.
        /// </summary>
        public abstract class CustomAggregateFunction : BaseGridCustomBindingHelper<TEntity, TViewModel>.CustomAggregateFunctionBase
        {
            internal IList<TEntity> Entities;
            internal object GroupKeyValue;
            internal string GroupKeyName;

            protected abstract object GetValueFromGroup(IEnumerable<TViewModel> viewModelsGroup);

            /// <summary>
            /// Sealed so the context fields are always set before the subclass's GetValueFromGroup
            /// runs.
            /// </summary>
            protected internal sealed override object GetValueFromGroup(IEnumerable<TViewModel> viewModelsGroup, IList<TEntity> sourceEntities, object groupKeyValue, string groupKeyName)
            {
                Entities = sourceEntities;
                GroupKeyValue = groupKeyValue;
                GroupKeyName = groupKeyName;
                return GetValueFromGroup(viewModelsGroup);
            }

            public abstract IFutureValue<object> GetValue(IQueryOver<TEntity, TEntity> entities);
        }

        /// <summary>
        /// Custom aggregate written once as a QueryOver expression. It is compiled for the database
        /// and converted for in-memory groups.
        /// </summary>
        public abstract class LinqAggregateFunction : CustomAggregateFunction
        {
            protected abstract Expression<Func<IQueryOver<TEntity, TEntity>, IFutureValue<object>>> GetExpression();

            protected sealed override object GetValueFromGroup(IEnumerable<TViewModel> viewModelsGroup)
            {
                // With source entities, the group's rows are picked by a Dynamic LINQ predicate.
                // For example, GroupKeyName "Category" and value 5 give "Category == @0" with @0 =
                // 5. Without them, the group's view models are mapped back to entities.
                var query = Entities != null
                                ? Entities.AsQueryable().Where(string.Format("{0} == @0", GroupKeyName), GroupKeyValue)
                                : GridModelMapper.Map<TViewModel, TEntity>(viewModelsGroup).AsQueryable();
                return PredicateConverter.TryConvert(GetExpression()).Invoke(query);
            }

            public sealed override IFutureValue<object> GetValue(IQueryOver<TEntity, TEntity> entities)
            {
                // GetExpression is compiled again on every call, so its result is not cached.
                var compiled = GetExpression().Compile();
                return compiled.Invoke(entities);
            }
        }

        /// <summary>
        /// Custom aggregate given as one of the five standard functions over an entity expression,
        /// built with the protected Sum, Count, Average, Min and Max helpers.
        /// </summary>
        public abstract class ExpressionAggregateFunction : CustomAggregateFunction
        {
            protected abstract AggregateExpression GetExpression();

            protected sealed override object GetValueFromGroup(IEnumerable<TViewModel> viewModelsGroup)
            {
                var query = Entities != null
                                ? Entities.AsQueryable().Where(string.Format("{0} == @0", GroupKeyName), GroupKeyValue)
                                : GridModelMapper.Map<TViewModel, TEntity>(viewModelsGroup).AsQueryable();
                var expression = GetExpression();

                // The lambdas unbox, so the expression must give a boxed decimal or null for Sum,
                // Average, Min and Max, and a bool for Count. Other runtime types throw
                // InvalidCastException.
                switch (expression.AggregateMethod)
                {
                    case AggregateMethod.Sum:
                        // Results are typed decimal?, so null values are ignored. Over no rows,
                        // Sum gives 0 while Average, Min and Max give null. Count below counts
                        // the rows whose condition holds, as the SQL count does.
                        return query.Select(expression.Expression).Sum(o => (decimal?)o);
                    case AggregateMethod.Count:
                        return query.Select(expression.Expression).Count(o => (bool)o);
                    case AggregateMethod.Average:
                        return query.Select(expression.Expression).Average(o => (decimal?)o);
                    case AggregateMethod.Min:
                        return query.Select(expression.Expression).Min(o => (decimal?)o);
                    case AggregateMethod.Max:
                        return query.Select(expression.Expression).Max(o => (decimal?)o);
                    default:
                        throw new NotSupportedException(string.Format("The method or expression \"{0}\" is not supported.", expression.AggregateMethod));
                }
            }

            public sealed override IFutureValue<object> GetValue(IQueryOver<TEntity, TEntity> entities)
            {
                var expression = GetExpression();
                // Entities.Aggregate builds a projection from the expression, and the chosen
                // method on it returns the future that ApplyAggregates reads later.
                var projection = entities.Aggregate(expression.Expression);

                switch (expression.AggregateMethod)
                {
                    case AggregateMethod.Sum:
                        return projection.Sum();
                    case AggregateMethod.Count:
                        return projection.Count();
                    case AggregateMethod.Average:
                        return projection.Average();
                    case AggregateMethod.Min:
                        return projection.Min();
                    case AggregateMethod.Max:
                        return projection.Max();
                    default:
                        throw new NotSupportedException(string.Format("The method or expression \"{0}\" is not supported.", expression.AggregateMethod));
                }
            }

            /// <summary>
            /// These helpers only pair a method with an expression. Nothing is evaluated until
            /// GetValue or GetValueFromGroup runs.
            /// </summary>
            protected AggregateExpression Sum(Expression<Func<TEntity, Object>> expression)
            {
                return new AggregateExpression(AggregateMethod.Sum, expression);
            }

            protected AggregateExpression Count(Expression<Func<TEntity, Object>> expression)
            {
                return new AggregateExpression(AggregateMethod.Count, expression);
            }

            protected AggregateExpression Average(Expression<Func<TEntity, Object>> expression)
            {
                return new AggregateExpression(AggregateMethod.Average, expression);
            }

            protected AggregateExpression Min(Expression<Func<TEntity, Object>> expression)
            {
                return new AggregateExpression(AggregateMethod.Min, expression);
            }

            protected AggregateExpression Max(Expression<Func<TEntity, Object>> expression)
            {
                return new AggregateExpression(AggregateMethod.Max, expression);
            }

            /// <summary>
            /// Immutable pair of the aggregate method and its expression, readable only inside the
            /// assembly.
            /// </summary>
            protected class AggregateExpression
            {
                internal AggregateMethod AggregateMethod
                {
                    get;
                    private set;
                }

                internal Expression<Func<TEntity, object>> Expression
                {
                    get;
                    private set;
                }

                internal AggregateExpression(AggregateMethod aggregateMethod, Expression<Func<TEntity, object>> expression)
                {
                    AggregateMethod = aggregateMethod;
                    Expression = expression;
                }
            }
        }

        #endregion


        #region Server side operations

        /// <summary>
        /// The filtered row count of the count query, or the count of the main query when no count
        /// query is given. Both return as a future, so it is read only when Value is used.
        /// </summary>
        private IFutureValue<object> ApplyTotal(IQueryOver<TEntity, TEntity> dataSourceToCount, IQueryOver<TEntity> dataSource, GridCommand command)
        {
			return dataSourceToCount != null 
				? ApplyFiltering(dataSourceToCount, command.FilterDescriptors).ToRowCountInt64Query().FutureValue<object>()
				: dataSource.ToRowCountInt64Query().FutureValue<object>();
        }

        /// <summary>
        /// Pages are 1-based. Page 3 with size 20 skips 40 rows and takes 20. Page 1 or lower only
        /// takes pageSize rows. A pageSize of 0 or less adds no limit at all.
        /// </summary>
        private static IQueryOver<TEntity, TEntity> ApplyPaging(IQueryOver<TEntity, TEntity> queryOver, int pageIndex, int pageSize)
        {
            if (pageIndex > 1 && pageSize > 0)
            {
                var skip = (pageIndex - 1) * pageSize;
                queryOver.Skip(skip).Take(pageSize);
            }
            else if (pageSize > 0)
            {
                queryOver.Take(pageSize);
            }
            return queryOver;
        }

        /// <summary>
        /// Changes the caller's sortDescriptors list: each grouped member is moved to its start with
        /// the group's direction.
        /// </summary>
        private static IQueryOver<TEntity, TEntity> ApplySorting(IQueryOver<TEntity, TEntity> queryOver, IList<SortDescriptor> sortDescriptors, IList<GroupDescriptor> groupDescriptors = null)
        {
            if (groupDescriptors != null && groupDescriptors.Any())
            {
                // Groups [A, B] with sorts [X] leave the list as [A, B, X]. The walk below then
                // adds orders A, B, X, so rows come out ordered by group first and within each
                // group by the user's sort.
                foreach (var groupDescriptor in groupDescriptors.Reverse())
                {
                    // An existing sort on a grouped member is dropped, so the group's direction
                    // wins and the member is not ordered twice. Single throws if the list holds
                    // that member more than once.
                    if (sortDescriptors.ToList().Exists(x => x.Member.Equals(groupDescriptor.Member)))
                        sortDescriptors.Remove(sortDescriptors.Single(x => x.Member.Equals(groupDescriptor.Member)));

                    SortDescriptor newSortDescriptor = new SortDescriptor { Member = groupDescriptor.Member, SortDirection = groupDescriptor.SortDirection };
                    sortDescriptors.Insert(0, newSortDescriptor);
                }
            }

            if (sortDescriptors.Any())
            {
                foreach (var sortDescriptor in sortDescriptors)
                {
                    // Resolves the view-model member to an entity property path, or to a custom
                    // expression when there is no path.
                    var gridPropertyInfo = GetGridPropertyInfo(sortDescriptor.Member);

                    if(gridPropertyInfo.PropertyPath.IsNotNullOrWhiteSpace())
                    {
                        if (gridPropertyInfo.PropertyPath.Contains('.'))
                            ApplySortingForComplexProperties(queryOver, sortDescriptor, gridPropertyInfo);
                        else
                            ApplySortingForSimpleProperties(queryOver, sortDescriptor, gridPropertyInfo.PropertyPath);
                    }
                    else
                    {
                        // Members with no property path can only be sorted by their custom
                        // expression.
                        ApplySortingForCustomExpressions(queryOver, sortDescriptor, gridPropertyInfo);
                    }

                }
            }

            return queryOver;
        }

        /// <summary>
        /// Adds an ascending or descending order on the projection to the root criteria, so the
        /// orders keep the order of the calls.
        /// </summary>
        private static void ApplySorting(ICriteria criteria, SortDescriptor sortDescriptor, IProjection projection)
        {
            Order order = null;
            switch (sortDescriptor.SortDirection)
            {
                case ListSortDirection.Ascending:
                    order = Order.Asc(projection);
                    break;
                case ListSortDirection.Descending:
                    order = Order.Desc(projection);
                    break;
            }

            criteria.AddOrder(order);
        }

        /// <summary>
        /// Sorts by the SQL text of the custom expression. First it joins every association that
        /// the expression's dotted paths name. It throws when the member has neither a path nor an
        /// expression.
        /// </summary>
        private static void ApplySortingForCustomExpressions(IQueryOver queryOver, SortDescriptor sortDescriptor, GridPropertyInfo gridPropertyInfo)
        {
            var customExpression = gridPropertyInfo.CustomExpression;

            if(customExpression == null)
                throw new InvalidOperationException("Target property or expression for sort descriptor could not be found.");

            var sqlEquivalentAsString = customExpression.ToSqlString();

            var allPropertiesPaths = customExpression.GetAllPropertiesPaths();

            var neededProperties = from s in allPropertiesPaths
                                   where s.Contains('.')
                                   select Generator.GetCriteriaAliasFor(s);

            foreach (var neededProperty in neededProperties)
            {
                queryOver.CreateCriteria(neededProperty);
            }

            // The projection wraps the expression's SQL text under the alias
            // betterSqlProjectionResult and is used only as an order.
            var newProjection = new BetterSqlProjection(sqlEquivalentAsString, "betterSqlProjectionResult", null, group: true);

            ApplySorting(queryOver.RootCriteria, sortDescriptor, newProjection);
        }

        /// <summary>
        /// Joins the association for a dotted path, then orders by the criteria property that
        /// Generator derives from the alias's SourceValue.
        /// </summary>
        private static void ApplySortingForComplexProperties(IQueryOver queryOver, SortDescriptor sortDescriptor, GridPropertyInfo gridPropertyInfo)
        {
            var complexPropertyName = gridPropertyInfo.PropertyPath;
            var neededCriteria = Generator.GetCriteriaAliasFor(complexPropertyName);

            queryOver.CreateCriteria(neededCriteria);

            var projection = global::NHibernate.Criterion.Projections.Property(Generator.GetCriteriaPropertyFor(neededCriteria.SourceValue));

            ApplySorting(queryOver.RootCriteria, sortDescriptor, projection);
        }

        private static void ApplySortingForSimpleProperties(IQueryOver queryOver, SortDescriptor sortDescriptor, string member)
        {
            // A plain member name goes straight to a property projection on the root entity.
            var projection = global::NHibernate.Criterion.Projections.Property(member);
            ApplySorting(queryOver.RootCriteria, sortDescriptor, projection);
        }

        #endregion

        #region Client side operations

        private IQueryOver<TEntity, TEntity> ApplyFiltering(IQueryOver<TEntity, TEntity> queryOver, IList<IFilterDescriptor> filterDescriptors)
        {
            // Filters at the top level are always combined with And.
            var whereClause = BuildWhereClause(filterDescriptors, FilterCompositionLogicalOperator.And);

            // No filters leave the query unchanged.
            if (whereClause.HasFilters())
                queryOver = queryOver.Where<TEntity, TViewModel>(whereClause);

            return queryOver;
        }

        /// <summary>
        /// The filters joined by the operator; a nested composite joins as one condition with its own operator.
        /// </summary>
        private QueryOverDynamicWhereClause<TEntity, TViewModel> BuildWhereClause(IList<IFilterDescriptor> filterDescriptors, FilterCompositionLogicalOperator logicalOperator)
        {
            var whereClause = new QueryOverDynamicWhereClause<TEntity, TViewModel>();

            // The descriptors are visited in reverse. For And and Or the combined clause matches
            // the same rows either way. For example, [a, composite Or(b, c)] gives a AND (b OR c).
            foreach (var filterDescriptor in filterDescriptors.Reverse())
            {
                var compositeFilterDescriptor = filterDescriptor as CompositeFilterDescriptor;
                var value = compositeFilterDescriptor != null
                    ? BuildWhereClause(compositeFilterDescriptor.FilterDescriptors, compositeFilterDescriptor.LogicalOperator)
                    : new QueryOverDynamicWhereClause<TEntity, TViewModel>((FilterDescriptor)filterDescriptor, CaseInsensitiveField, AcceptNullValuesWhenFilteringField, QueryValueResolvers);

                if (logicalOperator == FilterCompositionLogicalOperator.And)
                    whereClause.AndAlso(value);
                else
                    whereClause.OrElse(value);
            }

            return whereClause;
        }
        #endregion
    }
}
