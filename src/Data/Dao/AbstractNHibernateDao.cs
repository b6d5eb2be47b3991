using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Data.Domain;
using Galroza.Util;
using Galroza.Util.Extensions;
using Galroza.Util.NotifyException;
using NHibernate;
using NHibernate.Linq;
using NHibernate.Proxy.DynamicProxy;
using Newtonsoft.Json;

namespace Galroza.Data.Dao
{
    /// <summary>
    /// Base DAO class. Pass in T and TId, with T : <see cref="PersistentObject{TId}"/>
    /// </summary>
    /// <typeparam name="T">
    /// The concrete type.
    /// </typeparam>
    /// <typeparam name="TId">
    /// The primary key of the entity, an Int32, a Guid, etc
    /// </typeparam>
    public abstract class AbstractNHibernateDao<T, TId> : ISetSession, IExceptionHappened
        where T : PersistentObject<TId>
    {
        /// <summary>
        /// Excluded from JSON so that serializing a DAO never tries to serialize the open session.
        /// </summary>
        [JsonIgnore]
        protected ISession NHibernateSession { get; private set; }

        protected AbstractNHibernateDao()
        {
        }

        protected AbstractNHibernateDao(ISession session)
        {
            NHibernateSession = session;
        }

        /// <summary>
        ///     Sets the session for this DAO.
        /// </summary>
        /// <param name="session">
        ///     Obtained from <c>SessionFactory.OpenSession()</c>
        /// </param>
        public void SetSession(ISession session)
        {
            // A session given to the constructor or an earlier SetSession call can never be
            // replaced; only a DAO built without one may receive one here.
            if (NHibernateSession != null)
                throw new Exception("Can only call SetSession after calling parameterless constructor");
            NHibernateSession = session;
        }

        /// <summary>
        ///     Gets an <see cref="IQueryOver{TRoot}" /> interface
        /// </summary>
        /// <returns>
        ///     An <see cref="IQueryOver{TRoot}" />
        /// </returns>
        #pragma warning disable 618
        protected IQueryOver<T, T> QueryOver()
        {
            // Compiler warning 618 (use of an obsolete member) is suppressed around this call
            // only.
            return NHibernateSession.QueryOver<T>();
        }
        #pragma warning restore 618

        /// <summary>
        /// Get entity from store by id
        /// </summary>
        /// <param name="id">Type of entity's Id</param>
        /// <returns>the entity or null if not found</returns>
        public T GetById(TId id)
        {
            return NHibernateSession.Get<T>(id);
        }

        public void RefreshEntity(T entity)
        {
            // Re-reads the entity's state from the database, overwriting any unsaved in-memory
            // changes.
            NHibernateSession.Refresh(entity);
        }

        /// <summary>
        /// Gets an instance that can be used to perform LINQ queries
        /// </summary>
        /// <returns>
        /// A queryable object
        /// </returns>
        public IQueryable<T> LinqQuery()
        {
            // The query is deferred and runs against this session only when enumerated.
            return NHibernateSession.Query<T>();
        }

        /// <summary>
        /// Gets all instances as a list.
        /// </summary>
        /// <returns>
        /// A new list of type <typeparamref name="T"/>
        /// </returns>
        public List<T> GetAll()
        {
            // Loads every row of the mapped table into memory.
            return NHibernateSession.Query<T>().ToList();
        }

        #region Ignore The Below

        /// <summary>
        /// Runs the given call in a database transaction on this session. Guarantees at least one run, with 0 retries by default.
        /// </summary>
        /// <typeparam name="TResult">The type of the result</typeparam>
        /// <param name="callToRun">The func to call within a transaction</param>
        /// <returns>The result of the Func that was ran</returns>
        public Task<TResult> RunInTransactionAsync<TResult>(Func<Task<TResult>> callToRun)
        {
            return RunActualTransactionAsync(callToRun);
        }

        /// <summary>
        /// Runs the given call in a database transaction on this session.
        /// </summary>
        /// <typeparam name="TResult">The type of the result</typeparam>
        /// <param name="flags"><see cref="TransactionFlags"/> used to configure execution.</param>
        /// <param name="callToRun">The func to call within a transaction</param>
        /// <returns>The result of the Func that was ran</returns>
        public Task<TResult> RunInTransactionAsync<TResult>(TransactionFlags flags, Func<Task<TResult>> callToRun)
        {
            // Check if flags indicate a retry execution.
            if (flags.HasFlag(TransactionFlags.Retry)) return RunInRetryTransactionAsync(flags, callToRun);
            // Retry takes precedence, and Retry combined with Locked retries the locked path.
            // Locked alone takes the lock for a single run. No flags means a plain single run.
            return flags.HasFlag(TransactionFlags.Locked) ? RunInLockedTransactionAsync(callToRun) : RunActualTransactionAsync(callToRun);
        }

        private async Task<TResult> RunActualTransactionAsync<TResult>(Func<Task<TResult>> callToRun)
        {
            // The transaction is disposed on every exit. Commit happens only after the callback's
            // task completes, so awaited work inside it is part of the transaction.
            using var transaction = NHibernateSession.BeginTransaction();
            try
            {
                var result = await callToRun();
                transaction.Commit();
                return result;
            }
            catch (Exception ex)
            {
                // Rolls back before notifying so listeners never see the transaction still open.
                // The guard covers a Commit that already ended the transaction before throwing.
                RollbackTransactionIfActive(transaction);
                ExceptionHappened(() => new NotifyExceptionEventArgs("Had to roll back an async transaction because of an exception",
                                                                     new Exception("Have to roll back an async transaction because of an exception", ex)),
                                  new ConditionallyNotifyOptions {AttemptAlert = true, ShowConsoleStackTrace = true});
                // A bare throw keeps the original exception and stack trace for the caller. The
                // wrapped exception only goes to the notification.
                throw;
            }
        }

        /// <summary>
        ///     Runs the given call in a database transaction on this session. Guarantees at least one run, with 0 retries by default.
        /// </summary>
        /// <typeparam name="TResult">
        ///     The type of the result
        /// </typeparam>
        /// <param name="callToRun">
        ///     The func to call within a transaction
        /// </param>
        /// <returns>
        ///     The result of the Func that was ran
        /// </returns>
        public TResult RunInTransaction<TResult>(Func<TResult> callToRun)
        {
            return RunActualTransaction(callToRun);
        }

        private TResult RunActualTransaction<TResult>(Func<TResult> callToRun)
        {
            // Same commit, rollback, notify and rethrow order as the async version, but with no
            // lock or retry path.
            using var transaction = NHibernateSession.BeginTransaction();
            try
            {
                var result = callToRun();
                transaction.Commit();
                return result;
            }
            catch (Exception ex)
            {
                RollbackTransactionIfActive(transaction);
                ExceptionHappened(() => new NotifyExceptionEventArgs("Had to roll back a synchronous transaction because of an exception",
                                                                     new Exception("Have to roll back a synchronous transaction because of an exception", ex)),
                    new ConditionallyNotifyOptions {AttemptAlert = true, ShowConsoleStackTrace = true});
                throw;
            }
        }

        /// <summary>
        ///     Runs the given call in a database transaction on this session, holding the DAO lock.
        /// </summary>
        /// <typeparam name="TResult">
        ///     The type of the result
        /// </typeparam>
        /// <param name="callToRun">
        ///     The func to call within a transaction
        /// </param>
        /// <returns>
        ///     The result of the Func that was ran
        /// </returns>
        private async Task<TResult> RunInLockedTransactionAsync<TResult>(Func<Task<TResult>> callToRun)
        {
            // Acquired outside the try block so that Free is never called if acquiring the lock
            // fails.
            await DaoLock.Lock();
            try
            {
                return await RunActualTransactionAsync(callToRun);
            }
            finally
            {
                // Released even when the transaction throws, so a failed run never leaves the lock
                // held.
                DaoLock.Free();
            }
        }

        private async Task<TResult> RunInRetryTransactionAsync<TResult>(TransactionFlags flags, Func<Task<TResult>> callToRun)
        {
            // The first run plus up to 10 retries gives at most 11 runs. With a fixed 250 ms
            // delay, that is at most 2.5 s of waiting before the final throw. In the Locked case
            // the lock is released before each delay and taken again for the next run.
            var attempts = 0;
            Exception toThrow = null;
            while (true)
                try
                {
                    return flags.HasFlag(TransactionFlags.Locked)
                               ? await RunInLockedTransactionAsync(callToRun)
                               : await RunActualTransactionAsync(callToRun);
                }
                catch (Exception ex)
                {
                    // Only the last failure is kept, and it becomes the inner exception of the
                    // final throw.
                    toThrow = ex;
                    if (attempts >= 10) break;
                    attempts++;
                    await Task.Delay(TimeSpan.FromMilliseconds(250));
                }

            throw new Exception("Could not run transaction after 10 attempts with slightly longer retry intervals between.", toThrow);
        }
        /// <summary>
        /// Rolls back (to db) all data (since last commit) for this ISession if we are in one and it hasn't been rolled back yet.
        /// </summary>
        /// <param name="transaction"></param>
        private void RollbackTransactionIfActive(ITransaction transaction)
        {
            // Null, already committed or already rolled back transactions are left alone, so this
            // can run after any failure point.
            if (transaction != null && transaction.IsActive && !transaction.WasRolledBack) transaction.Rollback();
        }

        #endregion

        /// <summary>
        ///     Persists an updated or new entity to the database.
        /// </summary>
        /// <param name="entity">
        ///     Entity to persist
        /// </param>
        public void SaveOrUpdate(T entity)
        {
            // A lazy-load proxy's runtime type is a generated subclass. The entity name passed to
            // NHibernate is therefore taken from its base type.
            if (entity is IProxy proxy)
            {
                var entityBaseType = entity.GetType().BaseType;
                if (entityBaseType == null)
                    throw new Exception($"Cannot get base type of {nameof(IProxy)} class, so cannot {nameof(SaveOrUpdate)} entity of type: {entity.GetType().FullName}");
                NHibernateSession.SaveOrUpdate(entityBaseType.FullName, entity);
            }
            else
            {
                NHibernateSession.SaveOrUpdate(entity);
            }
        }

        /// <summary>
        ///     Persists a new entity to the database.
        /// </summary>
        /// <param name="entity">
        ///     Entity to persist
        /// </param>
        public void Persist(T entity)
        {
            // Same proxy handling as SaveOrUpdate.
            if (entity is IProxy proxy)
            {
                var entityBaseType = entity.GetType().BaseType;
                if (entityBaseType == null)
                    throw new Exception($"Cannot get base type of {nameof(IProxy)} class, so cannot {nameof(Persist)} entity of type: {entity.GetType().FullName}");
                NHibernateSession.Persist(entityBaseType.FullName, entity);
            }
            else
            {
                NHibernateSession.Persist(entity);
            }
        }

        /// <summary>
        /// Saves an entity to the database.
        /// </summary>
        /// <param name="entity">Entity to Save</param>
        /// <returns>The saved entity</returns>
        public T Save(T entity)
        {
            NHibernateSession.Save(entity);
            // Flushes right away so inserts, generated ids and constraint errors happen here
            // rather than at commit.
            NHibernateSession.Flush();
            return entity;
        }

        /// <summary>
        /// Updates the DB based on the HQL
        /// </summary>
        /// <param name="hql">The HQL</param>
        /// <param name="parameters"> </param>
        /// <returns>The number of rows affected</returns>
        public int HqlUpdate(string hql, Dictionary<string, object> parameters = null)
        {
            var query = NHibernateSession.CreateQuery(hql);
            // List values go through SetParameterList so that a parameter used as "in (:name)"
            // expands to every element. Arrays count as IList, but strings do not.
            if (parameters != null)
                foreach (var parameter in parameters)
                    if (parameter.Value is IList list)
                        query.SetParameterList(parameter.Key, list);
                    else
                        query.SetParameter(parameter.Key, parameter.Value);
            // The bulk update goes straight to the database; entities already loaded in this
            // session keep their old state.
            return query.ExecuteUpdate();
        }

        public IQuery CreateHqlQuery(string query)
        {
            return NHibernateSession.CreateQuery(query);
        }

        public int SqlUpdate(string sql)
        {
            // The SQL text runs exactly as given, with no parameters.
            var query = NHibernateSession.CreateSQLQuery(sql);
            return query.ExecuteUpdate();
        }

        public event EventHandler<NotifyExceptionEventArgs> OnException;
        
        protected void ExceptionHappened(Func<NotifyExceptionEventArgs> argsMaker, ConditionallyNotifyOptions options)
        {
            // Arguments are passed as a factory rather than built here.
            OnException.RaiseConditionally(this, argsMaker, options);
        }
    }
}
