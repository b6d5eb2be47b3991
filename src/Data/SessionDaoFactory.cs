using System;
using Galroza.Data.Dao;
using Galroza.Util.NotifyException;
using NHibernate;

namespace Galroza.Data
{
    /// <summary>
    /// Hands out DAOs that share one open session, each with the exception listener attached.
    /// </summary>
    public class SessionDaoFactory : IDaoFactory
    {
        private readonly ISession _session;
        private readonly Action<IExceptionHappened> _attachExceptionListener;

        public SessionDaoFactory(ISession session, Action<IExceptionHappened> attachExceptionListener)
        {
            _session = session;
            _attachExceptionListener = attachExceptionListener;
        }

        /// <summary>
        /// Every call creates a new DAO, but all of them share one ISession and therefore one
        /// first-level cache.
        /// </summary>
        public TDao Get<TDao>() where TDao : ISetSession, new()
        {
            var dao = new TDao();
            dao.SetSession(_session);
            // A null listener is skipped, and the DAO is returned without exception notification.
            _attachExceptionListener?.Invoke(dao);
            return dao;
        }

        /// <summary>
        /// Writes what the call saved outside a transaction of its own.
        /// </summary>
        public void Flush()
        {
            _session.Flush();
        }

        public void CloseSession()
        {
            // Close is skipped when the session is already closed; Dispose runs either way.
            if (_session.IsOpen)
            {
                _session.Close();
            }

            _session.Dispose();
        }
    }
}
