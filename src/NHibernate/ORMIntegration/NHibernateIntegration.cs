/*
 * Builds queries and manages transactions against one NHibernate session that is fetched lazily
 * and kept until Dispose. The session comes from the factory's current-session context when one is
 * configured, and is opened and bound there if none is bound yet; without a context a plain
 * session is opened. Query and QueryOver both run on that cached session. Committing or rolling
 * back a transaction disposes the session, so the next call starts over with a new or freshly
 * bound one.
 */
using System;
using NHibernate;
using NHibernate.Context;
using NHibernate.Engine;
using NHibernate.Linq;
using TelerikMvcGridCustomBindingHelper.ORMIntegration;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.ORMIntegration
{
    public interface INHibernateIntegration : IORMIntegration, IDisposable
    {
        /// <summary>
        /// Returns the query for the given type
        /// </summary>
        IQueryOver<TEntity, TEntity> QueryOver<TEntity>() where TEntity : class;
    }

    internal class NHibernateIntegration : INHibernateIntegration
    {
        private readonly ISessionFactory _sessionFactory;
        /// <summary>
        /// Cached session, filled on first use of CurrentSession and reset to null by Dispose.
        /// </summary>
        private ISession _session;

        private ISession CurrentSession
        {
            get
            {
                _session = _session ?? GetCurrentSession();
                return _session;
            }
        }

        private ISession GetCurrentSession()
        {
            var implementor = _sessionFactory as ISessionFactoryImplementor;
            if (implementor == null || implementor.CurrentSessionContext == null)
            {
                return _sessionFactory.OpenSession();
            }

            try
            {
                // A HibernateException from the context check is ignored, and control falls
                // through to opening and binding a new session.
                if (CurrentSessionContext.HasBind(_sessionFactory))
                {
                    return _sessionFactory.GetCurrentSession();
                }
            }
            catch (HibernateException)
            {
            }

            // Only 'bind' the session, if it doesn't already exist.
            var sess = _sessionFactory.OpenSession();
            try
            {
                // If binding fails, the opened session is still returned and used, but it is not
                // bound, so Dispose will not try to unbind it.
                CurrentSessionContext.Bind(sess);
            }
            catch (HibernateException)
            {
            }

            return sess;
        }

        public NHibernateIntegration(ISessionFactory sessionFactory)
        {
            _sessionFactory = sessionFactory;
        }

        public void BeginTransaction(System.Data.IsolationLevel isolationLevel)
        {
            // An already active transaction is left as is, so repeated calls do not start a nested
            // one.
            if (CurrentSession == null || CurrentSession.Transaction.WasCommitted || CurrentSession.Transaction.WasRolledBack || CurrentSession.Transaction.IsActive)
                return;
            CurrentSession.BeginTransaction(isolationLevel);
        }

        public void CommitTransaction()
        {
            if (CurrentSession == null || CurrentSession.Transaction.WasCommitted || CurrentSession.Transaction.WasRolledBack)
                return;
            CurrentSession.Transaction.Commit();
            // The session is closed after a commit, so work after this point runs in a different
            // session.
            Dispose();
        }

        public void RollBackTransaction()
        {
            if (CurrentSession == null || CurrentSession.Transaction.WasCommitted || CurrentSession.Transaction.WasRolledBack)
                return;
            CurrentSession.Transaction.Rollback();
            Dispose();
        }

        public System.Linq.IQueryable<TEntity> Query<TEntity>()
        {
            return CurrentSession.Query<TEntity>();
        }

        public IQueryOver<TEntity, TEntity> QueryOver<TEntity>() where TEntity : class
        {
            return CurrentSession.QueryOver<TEntity>();
        }

        public void Dispose()
        {
            // A second call finds _session null and does nothing. A closed session bound to the
            // current-session context is unbound, so the next access opens a fresh one.
            if (_session != null)
            {
                var implementor = _sessionFactory as ISessionFactoryImplementor;
                // Unbinds only when the bound session is this instance's session, so a session
                // bound by other code stays bound.
                if (implementor != null && implementor.CurrentSessionContext != null && CurrentSessionContext.HasBind(_sessionFactory) && _sessionFactory.GetCurrentSession() == _session)
                    CurrentSessionContext.Unbind(_sessionFactory);
                _session.Close();
                _session.Dispose();
            }
            _session = null;
        }
    }
}
