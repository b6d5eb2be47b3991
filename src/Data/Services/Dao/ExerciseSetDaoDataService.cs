/*
 * Serves ExerciseSet reads and writes for one user and one session through the DAO base class: the
 * constructor loads the user once, and every query and save after that is scoped to it. Before
 * writing, saves fill missing machine fields from MachineOptions, and afterwards they publish
 * ExerciseSetSaved through Prism's event aggregator. Pagers receive a query delegate instead of
 * running it here, and new sets are built in memory from the session id, user and options without
 * being stored.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Model;
using Galroza.Util;
using Galroza.Data.Events;
using Prism.Events;

namespace Galroza.Data.Services.Dao
{
    /// <inheritdoc/>
    /// <summary>
    /// Uses SessionWrapper and Daos to handle ExerciseSet on the server websocket thread.
    /// </summary>
    public class ExerciseSetDaoDataService : BaseDaoDataService<ExerciseSetDao, ExerciseSet, int>, IExerciseSetDataService
    {
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Loads the user once, inside a UserDao transaction; the cached User then scopes every
        /// later query.
        /// </summary>
        public ExerciseSetDaoDataService(SessionWrapper sessionWrapper, long sessionId, int userId, MachineOptions options, IEventAggregator eventAggregator) : base(sessionWrapper)
        {
            _eventAggregator = eventAggregator;
            SessionId = sessionId;
            var userDao = DaoFactory.Get<UserDao>();
            User = userDao.RunInTransaction(() => userDao.GetById(userId));
            Options = options;
        }

        /// <summary>
        /// SessionId is only used when building new sets.
        /// </summary>
        private long SessionId { get; }
        private User User { get; }
        private MachineOptions Options { get; }

        /// <inheritdoc/>
        public Task SaveExerciseSet(ExerciseSet exerciseSet)
        {
            return RunWrapped(dao =>
            {
                // Missing fields are filled from the service's user and MachineOptions; a field is
                // only overwritten while it still holds its unset value.
                if (exerciseSet.User == null)
                {
                    exerciseSet.User = User;
                }
                if (exerciseSet.MachineGuid == null && (Options.MachineGuid != null))
                {
                    exerciseSet.MachineGuid = Options.MachineGuid;
                }
                // -1 is the unset location, matching the column default; LocationId -1 with
                // Options.LocationId 7 becomes 7, but stays -1 if the options also hold -1.
                if (exerciseSet.LocationId == -1 && (Options.LocationId != -1))
                {
                    exerciseSet.LocationId = Options.LocationId;
                }
                if (exerciseSet.MachineType == MachineType.None && Options.MachineType != MachineType.None)
                {
                    exerciseSet.MachineType = Options.MachineType;
                }
                dao.SaveOrUpdate(exerciseSet);
                // Published after SaveOrUpdate inside the same wrapped call, so a failed save
                // publishes nothing.
                _eventAggregator.GetEvent<ExerciseSetSaved>().Publish();
                // The work is synchronous; the returned task is already complete.
                return Task.FromResult(true);
            });
        }

        /// <inheritdoc />
        public DateTime GetLatestExerciseTime()
        {
            return RunWrapped(dao => dao.GetLatestExerciseTime(User));
        }

        /// <inheritdoc/>
        public IEnumerable<ExerciseSet> GetPastSetsByExercise(ExerciseSet pullFromThisSet)
        {
            return RunWrapped(dao => dao.GetUsersPreviousSetsByExercise(User, pullFromThisSet));
        }

        /// <inheritdoc />
        public void PreparePreviousExerciseSet(ExerciseSet currentSet, bool matchOnProtocol = true)
        {
            RunWrapped(dao => dao.PreparePreviousExerciseSet(currentSet, matchOnProtocol));
        }

        /// <inheritdoc />
        public IEnumerable<ExerciseSet> GetPastSessionWorkoutsByTime(DateTime latestTime)
        {
            return RunWrapped(dao => dao.GetPastSessionWorkouts(User, latestTime));

        }

        /// <inheritdoc />
        public IEnumerable<ExerciseSet> GetExercisesByTime(DateTime endingTime, TimeSpan goBackThisFar)
        {
            return RunWrapped(dao => dao.GetExercisesByTime(User, endingTime, goBackThisFar));
        }

        /// <inheritdoc/>
        public IDataPager<ExerciseSet, int> PagerForExercise(ExerciseConfiguration config)
        {
            // The query delegate is handed to the pager together with DaoFactory and is not run
            // here.
            return new ExerciseSetsPager(DaoFactory, dao => dao.GetBySetTypeForUserAsQueryable(User, config));
        }

        /// <inheritdoc />
        public IDataPager<ExerciseSet, int> PagerForAll()
        {
            return new ExerciseSetsPager(DaoFactory, dao => dao.GetAllForUserAsQueryable(User));
        }

        /// <inheritdoc />
        public Dictionary<MachineType, List<ExerciseConfiguration>> GetExercisesPerformed()
        {
            return RunWrapped(dao => dao.GetExercisesPerformedByUser(User));
        }

        /// <inheritdoc />
        public void RefreshSet(ExerciseSet set)
        {
            // Hack to refresh a modified ExerciseSet
            RunWrapped(dao =>
            {
                // Goes through RefreshEntity on the dao; the true returned below is only a
                // placeholder result and is discarded.
                dao.RefreshEntity(set);
                return true;
            });
        }

        /// <inheritdoc />
        public ExerciseSet CreateNewSet(ExerciseType exercise)
        {
            return CreateNewSet(SessionId, User, Options, exercise);
        }

        /// <summary>
        /// Builds an unsaved set with the given session id and user, machine fields copied from
        /// options, IsOriginal true and a fresh CloudId; because it is static and internal, it can
        /// be called without a service instance.
        /// </summary>
        internal static ExerciseSet CreateNewSet(long sessionId, User user, MachineOptions options, ExerciseType exercise)
        {
            return new ExerciseSet(sessionId)
            {
                Exercise = exercise,
                User = user,
                MachineType = options.MachineType,
                MachineGuid = options.MachineGuid,
                LocationId = options.LocationId,
                HardwareRevision = options.HardwareRevision,
                MotionControllerEnabled = options.MotionControllerEnabled,
                IsOriginal = true,
                CloudId = GuidUtil.CreateGuid()
            };
        }

        /// <inheritdoc />
        public ExerciseSet GetBySetId(int exerciseSetId)
        {
            // Looks up by id alone, without checking that the set belongs to User.
            return RunWrapped(d => d.GetById(exerciseSetId));
        }
    }
}
