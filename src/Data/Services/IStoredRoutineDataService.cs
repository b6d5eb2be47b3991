/*
 * Loads stored routines by id or after a given time, and saves them; implementations are
 * disposable.
 */
using Galroza.Data.Domain;
using System;
using System.Collections.Generic;

namespace Galroza.Data.Services
{
    public interface IStoredRoutineDataService : IDisposable
    {
        IEnumerable<StoredRoutine> GetRoutinesAfterTime(DateTime startingTime);
        StoredRoutine GetByRoutineId(int id);
        void SaveRoutine(StoredRoutine storedRoutine);
    }
}
