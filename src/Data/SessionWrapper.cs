/*
 * Opens NHibernate sessions from a lazily built session factory and wraps each one in a DAO
 * factory whose DAOs get the exception listener. The RunInSession variants open a session, run the
 * caller's work, flush when the work succeeds and close the session whether it succeeds or throws.
 * The void forms wrap the value forms with a dummy result. OpenDaoFactory leaves closing to its
 * caller, and stateless sessions are returned directly.
 */
using System;
using System.Threading.Tasks;
using Galroza.Util.NotifyException;
using NHibernate;

namespace Galroza.Data
{
    /// <summary>
    /// Opens an NHibernate session for a unit of work and hands out DAOs bound to it through an <see cref="IDaoFactory"/>.
    /// </summary>
    public class SessionWrapper
    {
        /// <summary>
        /// The factory is built on the first Value access, so none exists until a session is first
        /// opened.
        /// </summary>
        private readonly Lazy<ISessionFactory> _sessionFactory;
        private readonly Action<IExceptionHappened> _attachExceptionListener;

        public SessionWrapper(Lazy<ISessionFactory> sessionFactory, Action<IExceptionHappened> attachExceptionListener)
        {
            _sessionFactory = sessionFactory;
            _attachExceptionListener = attachExceptionListener;
        }

        /// <summary>
        /// Opens a session whose DAOs live until <see cref="IDaoFactory.CloseSession"/> is called.
        /// </summary>
        internal SessionDaoFactory OpenDaoFactory()
        {
            return new SessionDaoFactory(_sessionFactory.Value.OpenSession(), _attachExceptionListener);
        }

        public T RunInSession<T>(Func<IDaoFactory, T> callToRun)
        {
            var factory = OpenDaoFactory();
            try
            {
                var result = callToRun(factory);
                // The flush happens only after the call returns; if the call throws, the finally
                // still closes the session but nothing is flushed.
                factory.Flush();
                return result;
            }
            finally
            {
                factory.CloseSession();
            }
        }

        public void RunInSession(Action<IDaoFactory> callToRun)
        {
            RunInSession(factory =>
            {
                callToRun(factory);
                return true;
            });
        }

        public async Task<T> RunInSessionAsync<T>(Func<IDaoFactory, Task<T>> callToRun)
        {
            var factory = OpenDaoFactory();
            try
            {
                // The session stays open across the awaited work and closes only when the task
                // completes or faults.
                var result = await callToRun(factory);
                factory.Flush();
                return result;
            }
            finally
            {
                factory.CloseSession();
            }
        }

        public Task RunInSessionAsync(Func<IDaoFactory, Task> callToRun)
        {
            return RunInSessionAsync(async factory =>
            {
                await callToRun(factory);
                return true;
            });
        }

        /// <summary>
        /// The caller owns this session and must dispose it; it goes around the DAO factory and its
        /// exception listener.
        /// </summary>
        public IStatelessSession OpenStatelessSession()
        {
            return _sessionFactory.Value.OpenStatelessSession();
        }
    }
}
