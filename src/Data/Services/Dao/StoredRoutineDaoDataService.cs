/*
 * Gives access to stored routines for one user, who is loaded by id while the service is
 * constructed; reads and the save go through the base class's RunWrapped.
 */
using System;
using System.Collections.Generic;
using Galroza.Data.Dao;
using Galroza.Data.Domain;

namespace Galroza.Data.Services.Dao
{
    /// <inheritdoc/>
    public class StoredRoutineDaoDataService : BaseDaoDataService<StoredRoutineDao, StoredRoutine, int>, IStoredRoutineDataService
    {
        public StoredRoutineDaoDataService(SessionWrapper sessionWrapper, int userId) : base(sessionWrapper)
        {
            var userDao = DaoFactory.Get<UserDao>();
            User = userDao.GetById(userId);
        }

        private User User { get; }

        /// <inheritdoc/>
        public IEnumerable<StoredRoutine> GetRoutinesAfterTime(DateTime startingTime)
        {
            return RunWrapped(dao => dao.GetAfterTimeForUser(User, startingTime));
        }

        /// <inheritdoc/>
        public StoredRoutine GetByRoutineId(int id)
        {
            // Looks up by id alone, without checking the owner.
            return RunWrapped(dao => dao.GetById(id));
        }


        /// <inheritdoc/>
        public void SaveRoutine(StoredRoutine storedRoutine)
        {
            // A routine with no user is given this service's User before Persist writes it.
            if (storedRoutine.User == null)
            {
                storedRoutine.User = User;
            }
            RunWrapped(dao =>  dao.Persist(storedRoutine));
        }
    }
    
}
