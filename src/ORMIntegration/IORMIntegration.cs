using System.Data;
using System.Linq;

namespace TelerikMvcGridCustomBindingHelper.ORMIntegration
{
    /// <summary>
    /// The session and transaction in which a helper given no query of its own runs.
    /// </summary>
    public interface IORMIntegration
    {
        void BeginTransaction(IsolationLevel isolationLevel);
        void CommitTransaction();
        void RollBackTransaction();
        IQueryable<TEntity> Query<TEntity>();
    }
}
