using System.Linq;
using NHibernate;
using TelerikMvcGridCustomBindingHelper.NHibernate.DynamicQuery;
using TelerikMvcGridCustomBindingHelper.NHibernate.Util;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Assistance
{
    internal static class QueryOverExtensions
    {
        /// <summary>
        /// Adds the clause's predicate to the query, creating first the join for each dotted path it
        /// filters on, as sorting does.
        /// </summary>
        internal static IQueryOver<TEntity, TEntity> Where<TEntity, TViewModel>(this IQueryOver<TEntity, TEntity> queryOver, QueryOverDynamicWhereClause<TEntity, TViewModel> whereClause)
            where TEntity : class
            where TViewModel : class
        {
            foreach (var path in whereClause.PropertiesPaths.Where(x => x.Contains('.')))
                queryOver.CreateCriteria(Generator.GetCriteriaAliasFor(path));

            queryOver.RootCriteria.Add(whereClause.Predicate);
            return queryOver;
        }
    }
}
