/*
 * Serves exercise sets from the shared in-memory demo storage instead of a database. Saving
 * appends to a list, and every query filters and sorts that list with LINQ. Most queries see only
 * performed sets, those with elapsed seconds above zero, while the time-window lookup, the latest
 * time and the lookup by id see every stored set. Queries return new lists, and the pagers re-run
 * their filter on each call, so sets saved later show up in them. New sets come from the
 * DAO-backed service's static factory with this instance's session id, user and options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Data.DemoMode;
using Galroza.Data.Domain;
using Galroza.Model;

namespace Galroza.Data.Services.Dao
{
    /// <summary>
    /// Used for exercise sets when the application is demoing. Uses storage shared with the rest of the demo mode app.
    /// </summary>
    public class DemoModeExerciseSetDataService : IExerciseSetDataService
    {
        private readonly DemoModeDataStorage _storage;
        private readonly long _sessionId;

        public DemoModeExerciseSetDataService(DemoModeDataStorage storage, long sessionId, User user, MachineOptions options)
        {
            _storage = storage;
            _sessionId = sessionId;
            User = user;
            Options = options;
        }

        private User User { get; }
        private MachineOptions Options { get; }

        /// <summary>
        /// A set with zero or negative elapsed seconds is left out.
        /// </summary>
        private IEnumerable<ExerciseSet> Performed => _storage.ExerciseSets.Where(s => s.ElapsedSeconds > 0);

        /// <inheritdoc/>
        public Task SaveExerciseSet(ExerciseSet exerciseSet)
        {
            // A set already in the list is neither re-added nor renumbered. A new one gets Count +
            // 1, e.g. the third set saved gets id 3, so ids stay unique as long as sets are only
            // added.
            if (!_storage.ExerciseSets.Contains(exerciseSet))
            {
                exerciseSet.Id = _storage.ExerciseSets.Count + 1;
                _storage.ExerciseSets.Add(exerciseSet);
            }
            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public IEnumerable<ExerciseSet> GetPastSetsByExercise(ExerciseSet pullFromThisSet)
        {
            return Performed.Where(s => s.Exercise == pullFromThisSet.Exercise).OrderByDescending(s => s.ExerciseDate).ToList();
        }

        /// <inheritdoc/>
        public void PreparePreviousExerciseSet(ExerciseSet currentSet, bool matchOnProtocol = true)
        {
            // A comparison set that is already there is kept; one is looked up only when none is
            // set.
            if (currentSet.ComparisonSet != null)
            {
                return;
            }

            // Takes the most recent performed set of the same exercise other than the current one,
            // with the same protocol unless matchOnProtocol is false. The result is null when no
            // set matches.
            currentSet.ComparisonSet = Performed
                .Where(s => s != currentSet && s.Exercise == currentSet.Exercise && (!matchOnProtocol || s.Protocol == currentSet.Protocol))
                .OrderByDescending(s => s.ExerciseDate)
                .FirstOrDefault();
        }

        /// <inheritdoc/>
        public IEnumerable<ExerciseSet> GetPastSessionWorkoutsByTime(DateTime latestTime)
        {
            return Performed.Where(s => s.ExerciseDate <= latestTime).OrderBy(s => s.ExerciseDate).ToList();
        }

        /// <inheritdoc/>
        public IEnumerable<ExerciseSet> GetExercisesByTime(DateTime endingTime, TimeSpan goBackThisFar)
        {
            // This query includes sets with no elapsed time. The window is inclusive at both ends,
            // e.g. ending at 10:00 and going back 30 minutes covers 9:30 through 10:00. Results
            // are ordered by id.
            return _storage.ExerciseSets
                .Where(s => s.ExerciseDate >= endingTime.Subtract(goBackThisFar) && s.ExerciseDate <= endingTime)
                .OrderBy(s => s.Id).ToList();
        }

        /// <inheritdoc/>
        public DateTime GetLatestExerciseTime()
        {
            // Unperformed sets count here too. An empty store gives DateTime.MinValue, because Max
            // would throw on an empty sequence.
            return _storage.ExerciseSets.Any() ? _storage.ExerciseSets.Max(s => s.ExerciseDate) : DateTime.MinValue;
        }

        /// <inheritdoc/>
        public IDataPager<ExerciseSet, int> PagerForExercise(ExerciseConfiguration config)
        {
            return new ListPager(() => Performed.Where(s => s.Exercise == config.ExerciseType && s.MachineType == config.MachineType));
        }

        /// <inheritdoc/>
        public IDataPager<ExerciseSet, int> PagerForAll()
        {
            return new ListPager(() => Performed);
        }

        /// <inheritdoc/>
        public Dictionary<MachineType, List<ExerciseConfiguration>> GetExercisesPerformed()
        {
            // Distinct relies on ExerciseConfiguration equality; each machine type maps to the
            // configurations performed on it.
            return Performed.Select(s => ExerciseConfiguration.Get(s.Exercise, s.MachineType)).Distinct()
                .GroupBy(config => config.MachineType).ToDictionary(group => group.Key, group => group.ToList());
        }

        /// <inheritdoc/>
        public void RefreshSet(ExerciseSet set)
        {
        }

        /// <inheritdoc/>
        public ExerciseSet CreateNewSet(ExerciseType exercise)
        {
            // Built the same way as in the database-backed service; the set is not stored until
            // SaveExerciseSet is called.
            return ExerciseSetDaoDataService.CreateNewSet(_sessionId, User, Options, exercise);
        }

        /// <inheritdoc/>
        public ExerciseSet GetBySetId(int exerciseSetId)
        {
            // Searches every stored set, performed or not; returns null for an unknown id.
            return _storage.ExerciseSets.FirstOrDefault(s => s.Id == exerciseSetId);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Pages over a source that is re-evaluated on every call, newest first.
        /// </summary>
        private class ListPager : IDataPager<ExerciseSet, int>
        {
            private readonly Func<IEnumerable<ExerciseSet>> _sets;

            public ListPager(Func<IEnumerable<ExerciseSet>> sets)
            {
                _sets = sets;
            }

            /// <summary>
            /// Rounds up: 11 items at page size 5 gives (11 + 4) / 5 = 3 pages. A page size of zero
            /// throws DivideByZeroException.
            /// </summary>
            public int NumPages(int pageSize) => (TotalItems() + pageSize - 1) / pageSize;

            /// <summary>
            /// pageNum is zero-based: page 2 at size 5 skips 10 and returns items 11 to 15, or
            /// fewer on the last page.
            /// </summary>
            public IEnumerable<ExerciseSet> FetchPage(int pageNum, int pageSize) =>
                _sets().OrderByDescending(s => s.ExerciseDate).Skip(pageNum * pageSize).Take(pageSize).ToList();

            public int TotalItems() => _sets().Count();
        }
    }
}
