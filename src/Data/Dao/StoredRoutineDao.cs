/*
 * Reads stored routines for a user that started at or after a given time, newest first.
 */
using System;
using System.Collections.Generic;
using Galroza.Data.Domain;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using System.Linq;

namespace Galroza.Data.Dao
{
    public class StoredRoutineDao : AbstractNHibernateDao<StoredRoutine, int>
    {
        public StoredRoutineDao()
        {

        }

        public StoredRoutineDao(ISession session) : base(session)
        {
        }

        public IEnumerable<StoredRoutine> GetAfterTimeForUser(User user, DateTime startingTime)
        {
            // The query is deferred and runs when enumerated; a routine starting exactly at
            // startingTime is included.
            return LinqQuery().Where(r => r.User == user && r.StartTime >= startingTime).OrderByDescending(r => r.StartTime);
        }
    }
}
