using System.Linq;
using Telerik.Web.Mvc;
using global::NHibernate;
using global::NHibernate.Transform;
using TelerikMvcGridCustomBindingHelper.NHibernate.ORMIntegration;
using TelerikMvcGridCustomBindingHelper.NHibernate.Projections;
using TelerikMvcGridCustomBindingHelper.NHibernate.Util;
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.NHibernate
{
    /// <summary>
    /// Helper for creates a query for NHibernate from a GridCommand.
    /// </summary>
    /// <typeparam name="TEntity">Type of the Entity.</typeparam>
    public class NHibernateGridCustomBindingHelper<TEntity> : NHibernateGridCustomBindingHelper<TEntity, TEntity>
        where TEntity : class
    {
        /// <summary>
        /// Creates an instance for this Class.
        /// </summary>
        /// <param name="command">Data for help the operation.</param>
        /// <param name="dataSource">Data Source that will be used to query.</param>
        /// <param name="dataSourceToCount">Object Query used to count the data.</param>
        /// <param name="defaultSortMemberName">The Name of the property for use as key in the sort when nevigation direct.</param>
        public NHibernateGridCustomBindingHelper(GridCommand command, IQueryOver<TEntity, TEntity> dataSource, IQueryOver<TEntity, TEntity> dataSourceToCount, string defaultSortMemberName)
            : base(command, dataSource, dataSourceToCount, defaultSortMemberName)
        {
        }

        /// <summary>
        /// Creates an instance for this Class.
        /// </summary>
        /// <param name="command">Data for help the operation.</param>
        /// <param name="dataSource">Data Source that will be used to query.</param>
        public NHibernateGridCustomBindingHelper(GridCommand command, IQueryOver<TEntity, TEntity> dataSource)
            : base(command, dataSource)
        {
        }
    }
}
