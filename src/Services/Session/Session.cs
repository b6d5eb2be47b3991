/*
 * Builds sessions either for a stored client, whose data services are DAO classes keyed by the
 * client's id, or for demo mode, whose services share one in-memory storage. Both factories pass
 * the current time in ticks to the exercise-set service as a session id. Routine progress is an
 * exercise index into CurrentRoutine. StartRoutine sets the index, the move methods change it, and
 * SaveRoutine writes it into a stored routine through RoutineService. ClientName and
 * CurrentRoutine raise change notifications for bound views; the index does not.
 */
using System;
using System.Collections.ObjectModel;
using Galroza.Config;
using Galroza.Data;
using Galroza.Data.DemoMode;
using Galroza.Data.Domain;
using Galroza.Data.Services;
using Galroza.Data.Services.Dao;
using Prism.Events;
using Prism.Mvvm;

namespace Galroza.Services.Session
{
    /// <summary>
    ///     One client's session: the client, the data services that work on their data, and where they are in their routine.
    /// </summary>
    public class Session : BindableBase
    {
        /// <summary>
        /// Factories for the data services; each property below calls its factory to fill the
        /// matching field.
        /// </summary>
        private readonly Func<IExerciseSetDataService> _createExerciseSetService;
        private readonly Func<IRangeOfMotionDataService> _createRangeOfMotionService;
        private readonly Func<IStoredRoutineDataService> _createRoutineService;
        private IExerciseSetDataService _exerciseSetService;
        private IRangeOfMotionDataService _rangeOfMotionService;
        private IStoredRoutineDataService _routineService;
        private string _clientName;
        private Routine _currentRoutine;
        /// <summary>
        /// Index into CurrentRoutine.Exercises; StartRoutine clamps it into range, and the move
        /// methods keep it between 0 and the last index.
        /// </summary>
        private int _currentExerciseIndex;
        private bool _isEditing;

        private Session(User user, bool includeDashboard,
            Func<IExerciseSetDataService> createExerciseSetService,
            Func<IRangeOfMotionDataService> createRangeOfMotionService,
            Func<IStoredRoutineDataService> createRoutineService)
        {
            User = user;
            IncludeDashboard = includeDashboard;
            _createExerciseSetService = createExerciseSetService;
            _createRangeOfMotionService = createRangeOfMotionService;
            _createRoutineService = createRoutineService;
            // Called last, once User is set, so ClientName starts as the user's Name.
            UpdateClientNameFromUser();
        }

        public static Session FromUser(IEventAggregator eventAggregator, MachineOptions options, SessionWrapper sessionWrapper,
            User user, bool includeDashboard)
        {
            // Only the exercise-set service gets this session id; the range-of-motion and routine
            // services get just the user id.
            var sessionId = DateTime.Now.Ticks;
            return new Session(user, includeDashboard,
                () => new ExerciseSetDaoDataService(sessionWrapper, sessionId, user.Id, options, eventAggregator),
                () => new RangeOfMotion2DaoDataService(sessionWrapper, user.Id, options, eventAggregator),
                () => new StoredRoutineDaoDataService(sessionWrapper, user.Id));
        }

        /// <summary>
        ///     A session for trying the machine out: an unsaved client whose sets, routines and ranges of motion stay in memory.
        /// </summary>
        public static Session FromDemoMode(IEventAggregator eventAggregator, MachineOptions options)
        {
            var storage = new DemoModeDataStorage();
            // The demo services take the shared storage, and the set service takes this user
            // object itself, rather than a user id.
            var user = new User { FirstName = "DEMO", LastName = "MODE", CreateDate = DateTime.Now, Waiver = true };
            var sessionId = DateTime.Now.Ticks;
            // Demo sessions start without the dashboard; IsDemoMode is set through the initializer
            // because the constructor takes no parameter for it.
            return new Session(user, false,
                () => new DemoModeExerciseSetDataService(storage, sessionId, user, options),
                () => new DemoModeRangeOfMotion2DataService(storage),
                () => new DemoModeStoredRoutineDataService(storage))
            {
                IsDemoMode = true
            };
        }

        public User User { get; }

        /// <summary>
        ///     A demo session keeps its data in memory only.
        /// </summary>
        public bool IsDemoMode { get; private set; }

        // The services are made on first use: a new client's session exists before the client is saved.
        public IExerciseSetDataService ExerciseSetService => _exerciseSetService ??= _createExerciseSetService();

        public IRangeOfMotionDataService RangeOfMotionService => _rangeOfMotionService ??= _createRangeOfMotionService();

        public IStoredRoutineDataService RoutineService => _routineService ??= _createRoutineService();

        public bool IncludeDashboard { get; set; }

        public RoutineEditType RoutineEditType { get; set; }

        /// <summary>
        /// Label for leaving the routine, depending on whether this session goes through the
        /// dashboard.
        /// </summary>
        public string RoutineBackLabel => IncludeDashboard ? "Dashboard" : "Home";

        public string ClientName
        {
            get => _clientName;
            private set => SetProperty(ref _clientName, value);
        }

        /// <summary>
        /// Public so the name can be refreshed after the User's names change; SetProperty raises
        /// PropertyChanged only when the value differs.
        /// </summary>
        public void UpdateClientNameFromUser()
        {
            ClientName = User.Name;
        }

        public Routine CurrentRoutine
        {
            get => _currentRoutine;
            set => SetProperty(ref _currentRoutine, value);
        }

        public void MarkAsEditing()
        {
            _isEditing = true;
        }

        public void MarkAsNotEditing()
        {
            _isEditing = false;
        }

        public bool IsUserEdit()
        {
            return _isEditing;
        }

        #region Routine progress

        public bool IsRoutineLockedFromEdits()
        {
            // False when there is no routine, so a session without one never counts as locked.
            return CurrentRoutine != null && CurrentRoutine.ProtocolIsLocked;
        }

        public RoutineExercise GetCurrentExerciseBlueprint()
        {
            // Needs CurrentRoutine to be set, because with none it throws a
            // NullReferenceException; MarkCurrentExercisePerformed avoids this by returning early.
            return CurrentRoutine.Exercises[_currentExerciseIndex];
        }

        /// <summary>
        /// True when there is no routine, and for an empty routine, where Count - 1 is -1; with 4
        /// exercises it becomes true at index 3.
        /// </summary>
        public bool OnLastExercise => CurrentRoutine == null || _currentExerciseIndex >= CurrentRoutine.Exercises.Count - 1;

        public bool IsBackVisible => CurrentRoutine != null;

        public bool IsNextVisible => CurrentRoutine != null;

        public string NextLabel => OnLastExercise ? "Finish" : "Next";

        /// <summary>
        /// At index 0 the label reads Routine, matching MoveToPreviousExercise returning false
        /// there.
        /// </summary>
        public string BackLabel => _currentExerciseIndex == 0 ? "Routine" : "Back";

        /// <summary>
        ///     Starts (or continues) the given routine at its first exercise not yet done, and stores it.
        /// </summary>
        public void StartRoutine(Routine routine)
        {
            CurrentRoutine = routine;
            // Clamps the resume point into the list: FirstUnfinishedExercise 5 with 3 exercises
            // gives 2, and an empty list gives Max(0, -1) = 0.
            _currentExerciseIndex = Math.Max(0, Math.Min(routine.FirstUnfinishedExercise, routine.Exercises.Count - 1));
            // Saved at once, after the index is set, so the stored routine records where the
            // routine resumes.
            SaveRoutine(routine);
        }

        public void SaveRoutine(Routine routine)
        {
            // An id of 0 means the routine has not been stored yet; if the lookup also finds
            // nothing, a new stored routine starts with the current time and this routine's id as
            // its preferred routine.
            var stored = routine.StoredRoutineId != 0 ? RoutineService.GetByRoutineId(routine.StoredRoutineId) : null;
            stored ??= new StoredRoutine
            {
                StartTime = DateTime.Now,
                PreferredRoutineId = routine.Id
            };
            // Copies the exercise list into a new collection, so the stored routine does not share
            // the routine's list object.
            stored.Exercises = new ObservableCollection<RoutineExercise>(routine.Exercises);
            // Records the current index as the resume point, which is why callers save after
            // changing the index.
            stored.LatestExerciseIndex = _currentExerciseIndex;
            stored.ProtocolIsLocked = routine.ProtocolIsLocked;
            RoutineService.SaveRoutine(stored);
            // The stored Id is copied back so the next save looks up this stored routine instead
            // of building a new one.
            routine.StoredRoutineId = stored.Id;
        }

        public void MarkCurrentExercisePerformed(ExerciseSet exerciseSet)
        {
            if (CurrentRoutine == null)
            {
                return;
            }

            // Links the set to the current exercise, then saves so the stored copy holds the link.
            GetCurrentExerciseBlueprint().ExerciseSetId = exerciseSet.Id;
            SaveRoutine(CurrentRoutine);
        }

        /// <summary>
        ///     Moves to the next exercise of the routine; false when the routine has no exercise after the current one.
        /// </summary>
        public bool MoveToNextExercise()
        {
            if (OnLastExercise)
            {
                return false;
            }

            // The move happens only in memory; the new index reaches storage on the next
            // SaveRoutine.
            _currentExerciseIndex += 1;
            return true;
        }

        /// <summary>
        ///     Moves to the previous exercise of the routine; false when the current one is the first.
        /// </summary>
        public bool MoveToPreviousExercise()
        {
            if (_currentExerciseIndex == 0)
            {
                return false;
            }

            _currentExerciseIndex -= 1;
            return true;
        }

        #endregion

        public override string ToString()
        {
            // The client name is the text shown wherever the session is turned into a string.
            return ClientName;
        }
    }
}
