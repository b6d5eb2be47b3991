using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using Galroza.Model;
using NHibernate;
using Galroza.Data.Domain;
using Galroza.Data.Extensions;
using Galroza.Data.GraphTypes;
using Galroza.Util.Extensions;
using Galroza.Util;
using Galroza.Util.NotifyException;

namespace Galroza.Data.Dao
{
    /// <summary>
    /// DAO for ExerciseSet. Most reads pass their results through EnsureMaxes, which may
    /// recalculate and save sets as a side effect.
    /// </summary>
    public class ExerciseSetDao : AbstractNHibernateDao<ExerciseSet, int>
    {
        /// <summary>
        /// Limits "Strange Comparison Set" reports to the OnlyUpTo10TimesPerDayForever rate.
        /// </summary>
        private readonly ConditionallyNotifyOptions _strangeComparisonOptions =
            new ConditionallyNotifyOptions(ConditionallyNotifyType.OnlyUpTo10TimesPerDayForever);

        public ExerciseSetDao()
        {
        }

        public ExerciseSetDao(ISession session) : base(session)
        {
        }

        /// <summary>
        /// Gets a user's prior sets matching the exercise and equipment for a particular set
        /// </summary>
        /// <param name="user">What user we're pulling sets for</param>
        /// <param name="pullFromThisSet">What sets we should be pulling for in the set it self</param>
        /// <returns>Sets that meet the criteria, empty list if nothing.</returns>
        public IEnumerable<ExerciseSet> GetUsersPreviousSetsByExercise(User user, ExerciseSet pullFromThisSet)
        {
            // Sets with no elapsed time are excluded. If the reference set's machine type is None,
            // sets of any machine type match; otherwise only the same type does. Newest first.
            var retVal = LinqQuery()
                .Where(
                    s =>
                        s.User == user && s.Exercise == pullFromThisSet.Exercise && s.ElapsedSeconds > 0
                        && (s.MachineType == pullFromThisSet.MachineType && pullFromThisSet.MachineType != MachineType.None 
                        || pullFromThisSet.MachineType == MachineType.None))
                .OrderByDescending(s => s.ExerciseDate).ToList();

            EnsureMaxes(retVal);

            return retVal;
        }

        /// <summary>
        /// Recalculates maxes for sets with no algorithm version or an older one, and saves each
        /// one. Sets before Revision3 use their own data, while Revision3 sets need DetailedData.
        /// Sets of Unknown or any other revision are left as they are.
        /// </summary>
        internal void EnsureMaxes(IList<ExerciseSet> exerciseSets)
        {
            var recalculateMaxesList = exerciseSets.Where(s => s.MaxAlgorithm == null || s.MaxAlgorithm < ExerciseSet.MaxAlgorithmVersion).ToList();

            foreach (var set in recalculateMaxesList.Where(s => s.HardwareRevision < HardwareRevision.Revision3
                                                                && s.HardwareRevision != HardwareRevision.Unknown))
            {
                set.CalculateMaxes();
                SaveOrUpdate(set);
            }

            var hw3List = recalculateMaxesList.Where(s => s.HardwareRevision == HardwareRevision.Revision3).ToList();

            if (hw3List.Any())
            {
                // One query fetches only Id and DetailedData for every Revision3 set. The
                // dictionary indexer below throws if an id comes back missing.
                var dataDict = CreateHqlQuery("SELECT Id, DetailedData FROM ExerciseSet WHERE ID in (:ids)")
                    .SetParameterList("ids", hw3List.Select(s => s.Id).ToList())
                    .List<object[]>()
                    .ToDictionary<object[], int, ObservableCollection<GraphModeDataPoint>>(o => (int) o[0]
                        , o => (ObservableCollection<GraphModeDataPoint>) o[1]);

                foreach (var set in hw3List)
                {
                    // How the data is turned into time spans depends on whether positive is
                    // concentric for the set's configuration.
                    set.CalculateMaxes(dataDict[set.Id].MakeTimeSpanData(set.ExerciseConfiguration.PositiveIsConcentric
                        ,set.BuildDefaultDirection()));
                    SaveOrUpdate(set);
                }
            }
        }

        /// <summary>
        /// Gets the users most recently created set.
        /// </summary>
        /// <param name="user">User to search for</param>
        /// <returns>Most recent set.</returns>
        public ExerciseSet GetUsersMostRecentSet(User user)
        {
            // First throws when the user has no sets. Sets on the same date are ordered by highest
            // Id.
            return LinqQuery().Where(s => s.User == user).OrderByDescending(s => s.ExerciseDate).ThenByDescending(s => s.Id).First();
        }

        /// <summary>
        /// Gets all exercises for a user and computes array sizes
        /// </summary>
        /// <param name="user">User to get</param>
        /// <param name="endingTime">The time of the last exercise to go until</param>
        /// <param name="goBackThisFar">The time of the oldest exercise to look for, it will match this time and go to the end time</param>
        /// <returns>All previous exercises</returns>
        public IEnumerable<ExerciseSet> GetExercisesByTime(User user, DateTime endingTime, TimeSpan goBackThisFar)
        {
            // Both bounds are inclusive. For example, an ending time of 10:00 with 2 hours covers
            // 8:00 through 10:00. User and ComparisonSet are eager-fetched, and results are
            // ordered by ascending Id.
            var retVal =  QueryOver().Where(s => s.User == user && s.ExerciseDate >= endingTime.Subtract(goBackThisFar)
                                                 && s.ExerciseDate <= endingTime)
                .Fetch(s => s.User).Eager.Fetch(s => s.ComparisonSet).Eager
                .OrderBy(s => s.Id)
                .Asc.List();

            EnsureMaxes(retVal);

            return retVal;
        }

        /// <summary>
        /// Gets the past sessions worth of workout; this is useful for skip over the
        /// last three months into the past and getting another session worth of workouts
        /// </summary>
        /// <param name="user">The user</param>
        /// <param name="latestTime">the latest time to look for workouts </param>
        /// <returns>All exercise sets for the user in that time range or empty enumerable
        /// if there are no workouts.   Enumerable is sorted so the older workout sets are
        /// first.</returns>
        public IEnumerable<ExerciseSet> GetPastSessionWorkouts(User user, DateTime latestTime)
        {
            List<ExerciseSet> retVal = null;

            var iterationLatestTime = latestTime;

            // look back to the last 180 days and get the first 10 workout sessions in that timeframe
            var iterationEarliestTime = latestTime.AddDays(-180);

            // Pass one finds the highest-Id set in the 180 days before latestTime. Pass two takes
            // up to 10 sets from the two hours ending at that set's date. For example, a set at
            // 18:00 gives a window of 16:00 to 18:00. With nothing in 180 days the result is
            // empty.
            for (var i = 0; i < 2; i++)
            {
                retVal = LinqQuery().Where(s =>
                        s.User == user && s.ExerciseDate >= iterationEarliestTime &&
                        s.ExerciseDate <= iterationLatestTime
                        && s.ElapsedSeconds > 0).OrderByDescending(s => s.Id).Take(i == 0 ? 1 : 10).ToList();

                // The empty list is returned without running EnsureMaxes or the reverse.
                if (!retVal.Any())
                {
                    return retVal;
                }

                iterationLatestTime = retVal.First().ExerciseDate;

                // we want to go back 2 hours because if a user is doing back to back workouts worth more than two hours we still want the
                // whole thing to show up...
                iterationEarliestTime = iterationLatestTime.AddHours(-2);
            }

            EnsureMaxes(retVal);
            // Reversed so the oldest set comes first.
            retVal.Reverse();

            return retVal;
        }

        public DateTime GetLatestExerciseTime(User user)
        {
            var retVal = LinqQuery().Where(s => s.User == user).OrderByDescending(s => s.ExerciseDate).Take(1).ToList();

            // Returns DateTime.MinValue when the user has no sets.
            return !retVal.Any() ? DateTime.MinValue : retVal.First().ExerciseDate;
        }

        /// <summary>
        /// Gets a user's prior sets matching the protocol, exercise, and equipment for a particular set
        /// </summary>
        /// <param name="user">What user we're pulling sets for</param>
        /// <param name="pullFromThisSet">What sets we should be pulling for in the set it self</param>
        /// <param name="count">How many sets to pull</param>
        /// <returns>Sets that meet the criteria, empty list if nothing.</returns>
        public IEnumerable<ExerciseSet> GetPreviousSetsIncludingProtocol(User user, ExerciseSet pullFromThisSet, int count)
        {

            // Same machine-type rule as GetUsersPreviousSetsByExercise, with the protocol also
            // required to match.
            var queryable = LinqQuery().Where(s =>
                s.User == user && s.Exercise == pullFromThisSet.Exercise && s.Protocol == pullFromThisSet.Protocol
                && s.ElapsedSeconds > 0
                && ((pullFromThisSet.MachineType != MachineType.None && s.MachineType == pullFromThisSet.MachineType)
                    || (pullFromThisSet.MachineType == MachineType.None)));

            queryable = queryable.OrderByDescending(s => s.ExerciseDate);

            // A count of zero or less returns every matching set.
            if (count > 0)
            {
                queryable = queryable.Take(count);
            }

            var retVal = queryable.ToList();

            EnsureMaxes(retVal);
            // The newest count sets are taken first and then reversed, so the result runs oldest
            // to newest.
            retVal.Reverse();
            return retVal;
        }

        /// <summary>
        /// This ensures that the previous set is populated.   The reason why
        /// it moves the exception handling to asynchronous is because if it were
        /// done synchronously then the CurrentSessionContext would be closed off
        /// while it was trying to prompt the user about there being a bug.
        /// 
        /// If the current token is transient, then a guess is made as to the last set
        /// that would have matched it.
        /// </summary>
        /// <param name="currentSet">Set to prepare</param>
        /// <param name="matchOnProtocol">Match on protocol - this is true all of the times without exception except for when importing a set from an old
        /// workout file</param>
        public void PreparePreviousExerciseSet(ExerciseSet currentSet, bool matchOnProtocol = true)
        {
            if (currentSet.ComparisonSet == null)
            {
                // When a comparison cloud id is present, the set is looked up by it. The result is
                // null if no local set has that id.
                if (!currentSet.IsMissingComparisonCloudId())
                {
                    currentSet.ComparisonSet = GetByCloudId(currentSet.ComparisonCloudId);
                }
                else
                {
                    // Only an unsaved set gets a guessed comparison: the latest earlier set of the
                    // same user, exercise and machine type, and also the same protocol when
                    // matchOnProtocol is true. Machine type must match exactly here, even None.
                    if (currentSet.IsTransient())
                    {
                        currentSet.ComparisonSet = LinqQuery().Where(s =>
                                s.User == currentSet.User && s.Exercise == currentSet.Exercise &&
                                (!matchOnProtocol || (matchOnProtocol && s.Protocol == currentSet.Protocol)) &&
                                s.ExerciseDate < currentSet.ExerciseDate
                                && s.ElapsedSeconds > 0 && s.MachineType == currentSet.MachineType)
                            .OrderByDescending(s => s.ExerciseDate)
                            .FirstOrDefault();
                    }
                    else
                    {
                        // A saved set with no comparison cloud id is left with no comparison.
                        currentSet.ComparisonSet = null;
                    }
                }
            }
            else
            {
                // Fills in the missing comparison cloud id from the linked set when that set has
                // one.
                if (currentSet.HasComparisonSetButNoComparisonCloudId() && (currentSet.ComparisonSet.HasCloudId()))
                {
                    currentSet.ComparisonCloudId = currentSet.ComparisonSet.CloudId;
                }
                else if (!currentSet.IsComparisonValid())
                {
                    // The report is built by a delegate and rate-limited by the options. The
                    // comparison is dropped afterwards either way.
                    ExceptionHappened(() => new NotifyExceptionEventArgs("Strange Comparison Set", 
                        new Exception("Somehow this set: " +
                                      currentSet.AsDescriptiveString() +
                                      " had this for a comparison set: " +
                                      currentSet.ComparisonSet.AsDescriptiveString())),
                        _strangeComparisonOptions);
                    
                    currentSet.ComparisonSet = null;
                }
            }
        }

        public Dictionary<MachineType, List<ExerciseConfiguration>> GetExercisesPerformedByUser(User user)
        {
            // One configuration for each exercise and machine type the user has performed. Within
            // each machine-type group the configurations are sorted by exercise name.
            return CreateHqlQuery("SELECT Exercise, MachineType, MAX(ExerciseDate) FROM ExerciseSet WHERE User = :user" +
                                  " GROUP BY Exercise, MachineType")
                .SetParameter("user", user)
                .List()
                .Cast<object[]>().Select(item => ExerciseConfiguration.Get((ExerciseType)item[0], (MachineType)item[1]))
                .OrderBy(config => config.ExerciseType.Name())
                .GroupBy(config => config.MachineType).ToDictionary(group => group.Key, group => group.ToList());
        }

        public ExerciseSet[] GetSetsThatNeedSyncing(int count)
        {
            // Only sets whose user has a cloud id are returned, ordered by user, then comparison
            // set, then Id, and capped at count.
            var retVal = LinqQuery().Where(s => s.NeedsSyncing && s.User.CloudId != null)
                .OrderBy(s => s.User).ThenBy(s => s.ComparisonSet).ThenBy(s => s.Id)
                .Take(count).ToArray();

            EnsureMaxes(retVal);

            return retVal;
        }
        
        public IQueryable<ExerciseSet> GetSetsWithoutMachineType()
        {
            // Returns the query without running it. The caller decides when to enumerate it.
            var retVal = LinqQuery().Where(s => s.MachineType == MachineType.None);

            return retVal;
        }

        public ExerciseSet GetByCloudId(string cloudId)
        {
            // A null cloud id returns null without querying.
            if (cloudId == null)
            {
                return null;
            }

            var retVal = LinqQuery().FirstOrDefault(s => s.CloudId == cloudId);

            return retVal;
        }

        public IEnumerable<ExerciseSet> GetSetsWithComparisionCloudIdAndNoComparisonSet(User user)
        {
            return
                LinqQuery().Where(s => s.User == user && s.ComparisonCloudId != null && s.ComparisonSet == null).ToArray();
        }
        
        public ExerciseSet[] GetSetsWithComparisonSetAndNoComparisonCloudId(User user, string machineGuid)
        {
            var retVal =
                LinqQuery().Where(
                    s =>
                        s.User == user && s.ComparisonSet != null && s.ComparisonCloudId == null && s.MachineGuid == machineGuid)
                    .ToArray();

            return retVal;
        }
        
        /// <summary>
        /// Gets sets that have the following cloud id or locally match this set
        /// 
        /// </summary>
        /// <param name="cloudId">Cloud id to match</param>
        /// <param name="localId">Local to match</param>
        /// <param name="machineGuid">Machine guid to match to</param>
        /// <param name="matchGuidLocalId">Should we match on local id</param>
        /// <returns>A list of matching sets, or empty if nothing can be found</returns>
        public List<ExerciseSet> GetSetsThatMatchCloudSet(string cloudId, int localId, string machineGuid, bool matchGuidLocalId)
        {
            // Local matching applies only when requested and localId is nonzero. It then also
            // matches original sets with that Id from the same machine.
            return matchGuidLocalId  && localId != 0 ? 
                LinqQuery().Where(s => s.CloudId == cloudId || (s.Id == localId && s.MachineGuid == machineGuid && s.IsOriginal == true)).ToList() :
                LinqQuery().Where(s => s.CloudId == cloudId).ToList();
        }

        public bool AnySetsWithoutProtocol()
        {
            return LinqQuery().Any(s => s.Protocol == null);
        }

        public bool AnySetsWithoutMachineGuidOrLocation()
        {
            // A LocationId of -1 or 0 both count as missing.
            return LinqQuery().Any(s => s.LocationId == -1 || s.LocationId == 0 || s.MachineGuid == null);
        }

        public bool AnySetsWithoutHardwareRevision(string machineGuid, int locationId)
        {
            // Always checks sets that have neither a machine guid nor a location. Sets on the
            // given machine and location are added only when both are given, with -1 meaning no
            // location.
            bool retVal = LinqQuery().Any(s => s.MachineGuid == null && s.LocationId == -1 && s.HardwareRevision == HardwareRevision.Unknown);

            if (machineGuid != null && locationId != -1)
            {
                
                retVal |= LinqQuery().Any(s => s.MachineGuid == machineGuid && s.LocationId == locationId && s.HardwareRevision == HardwareRevision.Unknown);
            }

            return retVal;
        }

        public bool AnySetsWithoutIsOriginal()
        {
            return LinqQuery().Any(s => s.IsOriginal == null);
        }

        public List<ExerciseSet> EnsureCloudId(List<ExerciseSet> sets)
        {
            // Assigns and saves cloud ids in place, then returns the same list.
            foreach (var set in sets.Where(s => s.CloudId == null))
            {
                set.CloudId = GuidUtil.CreateGuid();
                SaveOrUpdate(set);
            }

            return sets;
        }

        public ExerciseSet[] GetSetsForUserThatNeedSyncing(User user, int count)
        {
            // Sets never uploaded, or changed since their last upload, with the oldest change
            // first.
            var retVal = LinqQuery().Where(s => (s.CloudId == null || s.LastCloudUpdate < s.LastUpdate) && s.User == user)
                .OrderBy(s => s.LastUpdate).ThenBy(s => s.Id)
                .Take(count).ToArray();

            EnsureMaxes(retVal);

            return retVal;
        }

        public string GetLastDownloadedCloudId(User user, DateTime userLastDataDownloaded)
        {
            // A time within one day of DateTime.MinValue counts as never downloaded and returns
            // null. Otherwise the highest-Id set whose LastCloudUpdate equals that exact time is
            // used.
            return userLastDataDownloaded > DateTime.MinValue + TimeSpan.FromDays(1)
                ? LinqQuery().Where(s => s.User == user && s.LastCloudUpdate == userLastDataDownloaded).OrderByDescending(s => s.Id)
                .Select(s => s.CloudId).Take(1).FirstOrDefault()
                : null;
        }

        /// <summary>
        /// Returns the query unexecuted, newest first.
        /// </summary>
        public IQueryable<ExerciseSet> GetAllForUserAsQueryable(User user)
        {
            return LinqQuery().Where(s => s.User == user).OrderByDescending(s => s.ExerciseDate);
        }

        public IQueryable<ExerciseSet> GetBySetTypeForUserAsQueryable(User user, ExerciseConfiguration config)
        {
            return LinqQuery().Where(s =>
                    s.MachineType == config.MachineType && s.Exercise == config.ExerciseType && s.User == user)
                .OrderByDescending(s => s.ExerciseDate);
        }
    }
}
