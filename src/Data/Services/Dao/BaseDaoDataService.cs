using System;
using Galroza.Data.Dao;
using Galroza.Data.Domain;

namespace Galroza.Data.Services.Dao
{
    /// <summary>
    /// Base of the DAO backed data services: keeps one session open for the service's life and runs each call in its own transaction.
    /// </summary>
    public abstract class BaseDaoDataService<TDao, TEntity, TId> : IDisposable
        where TDao : AbstractNHibernateDao<TEntity, TId>, new()
        where TEntity : PersistentObject<TId>
    {
        protected BaseDaoDataService(SessionWrapper sessionWrapper)
        {
            // One session is opened here and shared by every call until Dispose, so entities
            // loaded by one call stay attached for the next.
            DaoFactory = sessionWrapper.OpenDaoFactory();
        }

        protected IDaoFactory DaoFactory { get; }

        protected T RunWrapped<T>(Func<TDao, T> callToRun)
        {
            // Each call gets a new DAO on that same session and runs it inside that DAO's own
            // transaction.
            var dao = DaoFactory.Get<TDao>();
            return dao.RunInTransaction(() => callToRun(dao));
        }

        protected void RunWrapped(Action<TDao> callToRun)
        {
            // The void overload goes through the generic one; the true it returns is discarded.
            RunWrapped(dao =>
            {
                callToRun(dao);
                return true;
            });
        }

        public void Dispose()
        {
            // Dispose closes the shared session, and the service can't be used after that.
            DaoFactory.CloseSession();
        }
    }
}
