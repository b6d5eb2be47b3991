/*
 * Keeps stored routines in the shared in-memory demo list, numbers each one when it is first
 * saved, and looks them up by id or by start time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galroza.Data.DemoMode;
using Galroza.Data.Domain;

namespace Galroza.Data.Services.Dao
{
    /// <summary>
    /// Used for routines when the application is demoing. Uses storage shared with the rest of the demo mode app.
    /// </summary>
    public class DemoModeStoredRoutineDataService : IStoredRoutineDataService
    {
        private readonly DemoModeDataStorage _storage;

        public DemoModeStoredRoutineDataService(DemoModeDataStorage storage)
        {
            _storage = storage;
        }

        /// <inheritdoc/>
        public IEnumerable<StoredRoutine> GetRoutinesAfterTime(DateTime startingTime)
        {
            // Only routines that start strictly after startingTime are returned, newest first, as
            // a new list.
            return _storage.StoredRoutines.Where(r => r.StartTime > startingTime).OrderByDescending(r => r.StartTime).ToList();
        }

        /// <inheritdoc/>
        public StoredRoutine GetByRoutineId(int id)
        {
            return _storage.StoredRoutines.FirstOrDefault(r => r.Id == id);
        }

        /// <inheritdoc/>
        public void SaveRoutine(StoredRoutine storedRoutine)
        {
            // A routine that is already stored keeps its id and is not added again.
            if (_storage.StoredRoutines.Contains(storedRoutine))
            {
                return;
            }

            // Ids follow the list size, so the first routine saved gets 1 and the fifth gets 5.
            storedRoutine.Id = _storage.StoredRoutines.Count + 1;
            _storage.StoredRoutines.Add(storedRoutine);
        }

        public void Dispose()
        {
        }
    }
}
