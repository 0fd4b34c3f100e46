/*
 * Gives one unit of work the integration from the configured factory. The constructor builds it
 * once, the transaction methods forward to it, and Dispose releases it.
 */
using System;
using System.Data;
using TelerikMvcGridCustomBindingHelper.Mapper;

namespace TelerikMvcGridCustomBindingHelper.ORMIntegration
{
    /// <summary>
    /// Holds the integration made by the factory that GridModelMapper.Configuration.StartORMIntegration
    /// configured. With none configured, the transaction calls do nothing.
    /// </summary>
    public class ORMIntegrationHolder : IDisposable
    {
        protected IORMIntegration ORMIntegration { get; private set; }

        public ORMIntegrationHolder()
        {
            var factory = GridModelMapper.ORMIntegrationFactory;
            // The factory is read once, at construction, so a holder keeps the integration it got
            // then even if the configuration changes later.
            ORMIntegration = factory == null ? null : factory();
        }

        public void BeginTransaction()
        {
            if (ORMIntegration != null)
                ORMIntegration.BeginTransaction(IsolationLevel.ReadCommitted);
        }

        public void CommitTransaction()
        {
            if (ORMIntegration != null)
                ORMIntegration.CommitTransaction();
        }

        public void RollBackTransaction()
        {
            if (ORMIntegration != null)
                ORMIntegration.RollBackTransaction();
        }

        public void Dispose()
        {
            // The integration is disposed only when it implements IDisposable, and the as-cast
            // also skips a null integration.
            var disposable = ORMIntegration as IDisposable;
            if (disposable != null)
                disposable.Dispose();
        }
    }
}
