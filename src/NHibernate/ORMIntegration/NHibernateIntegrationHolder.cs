/*
 * Narrows the inherited ORM integration object to its NHibernate form and asks it for a QueryOver
 * rooted at the requested entity type, raising an NHibernateIntegrationException if either step
 * yields null.
 */
using NH = global::NHibernate;
using TelerikMvcGridCustomBindingHelper.NHibernate.Exceptions;
using TelerikMvcGridCustomBindingHelper.ORMIntegration;
using TelerikMvcGridCustomBindingHelper.Util;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.ORMIntegration
{
    /// <summary>
    /// This Class is responsibility for intantiate NHibernate integration class.
    /// </summary>
    internal class NHibernateIntegrationHolder : ORMIntegrationHolder
    {
        /// <summary>
        /// Create an instance of QueryOver Class.
        /// </summary>
        public NH.IQueryOver<TEntity, TEntity> QueryOver<TEntity>() where TEntity : class
        {
            INHibernateIntegration nHibernateIntegration = this.ORMIntegration as INHibernateIntegration;
            // The as-cast gives null when the integration is of any other type, so this check
            // turns that case into a descriptive exception before the object is dereferenced.
            Contract.Expect(() => nHibernateIntegration).Throw(new NHibernateIntegrationException("Failed to locate or instatiate an NHibernate integration object.")).WhenViolate.IsNotNull();

            NH.IQueryOver<TEntity, TEntity> query = nHibernateIntegration.QueryOver<TEntity>();
            Contract.Expect(() => query).Throw(new NHibernateIntegrationException("Failed to create a QueryOver object.")).WhenViolate.IsNotNull();

            return query;
        }
    }
}
