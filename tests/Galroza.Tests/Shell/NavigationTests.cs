/*
 * Checks the decisions of GalrozaStateMachine by publishing app events and seeing which screen
 * event comes out. StartStateMachine registers the shared aggregator, SessionManager, options and
 * status objects in a Unity container, then subscribes the machine. StopAt adds a handler that
 * throws Reached, so Publish turns the next screen event into a caught exception that carries the
 * event type and payload. Record notes events that should go through without stopping. Tests set
 * up sessions directly on _sessions, which the machine also reads. The estop tests use a real
 * database, and the "Paths" collection stops these tests running in parallel with others in that
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Galroza.Config;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Events;
using Galroza.Infrastructure.Events;
using Galroza.Model;
using Galroza.Services.DataSync.Status;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.OperationsNotification.Interfaces;
using Galroza.Services.Session;
using Galroza.Services.Session.Events;
using Galroza.Tests.Data;
using Galroza.Tests.Hardware;
using NHibernate;
using Prism.Events;
using Unity;
using Xunit;

namespace Galroza.Tests.Shell
{
    /// <summary>
    ///     The state machine's decisions, read from the events it publishes. A screen's event stops the chain before the
    ///     state machine would show the screen (no window here): the test subscribes first and throws.
    /// </summary>
    [Collection("Paths")]
    public class NavigationTests
    {
        private readonly IEventAggregator _events = new EventAggregator();
        /// <summary>
        /// The same instance goes into the container, so the state machine and the tests see the
        /// same current session.
        /// </summary>
        private readonly SessionManager _sessions = new SessionManager();
        /// <summary>
        /// Filled by Record, in the order the events were published.
        /// </summary>
        private readonly List<Type> _seen = new List<Type>();

        /// <summary>
        /// Carries the screen event that was reached and its payload (null for events without one)
        /// out of Publish.
        /// </summary>
        private sealed class Reached : Exception
        {
            public Reached(Type screenEvent, object payload)
            {
                ScreenEvent = screenEvent;
                Payload = payload;
            }

            public Type ScreenEvent { get; }

            public object Payload { get; }
        }

        /// <summary>
        /// For screen events without a payload.
        /// </summary>
        private void StopAt<TEvent>() where TEvent : PubSubEvent, new()
        {
            _events.GetEvent<TEvent>().Subscribe(() => throw new Reached(typeof(TEvent), null));
        }

        /// <summary>
        /// For screen events with a payload, which is kept so tests can check, for example, which
        /// exercise comes next.
        /// </summary>
        private void StopAt<TEvent, TPayload>() where TEvent : PubSubEvent<TPayload>, new()
        {
            _events.GetEvent<TEvent>().Subscribe(payload => throw new Reached(typeof(TEvent), payload));
        }

        /// <summary>
        /// Notes an event without stopping the chain.
        /// </summary>
        private void Record<TEvent>() where TEvent : PubSubEvent, new()
        {
            _events.GetEvent<TEvent>().Subscribe(() => _seen.Add(typeof(TEvent)));
        }

        /// <summary>
        /// Assert.Throws also fails the test if no stopped event is reached, so each call also
        /// asserts that the chain arrived at a screen.
        /// </summary>
        private Reached Publish(Action publish) => Assert.Throws<Reached>(publish);

        private GalrozaStateMachine StartStateMachine(MachineOptions options, FirebirdDatabase database = null)
        {
            var container = new UnityContainer();
            container.RegisterInstance(_events);
            container.RegisterInstance(_sessions);
            // The factory is created lazily, so tests without a database fail only if the machine
            // actually asks for a session factory.
            container.RegisterInstance(new Lazy<ISessionFactory>(() => database?.SessionFactory ?? throw new InvalidOperationException("No database in this test.")));
            container.RegisterInstance(options);
            // Wraps the same options object, so options the machine changes can be read back from
            // the test's options.
            container.RegisterInstance(new RuntimeConfiguration { Options = options });
            container.RegisterInstance<IReleaseNotesStatus>(new ReleaseNotesStatus());
            container.RegisterInstance<ILicenseCodeStatus>(new LicenseCodeStatus());
            var stateMachine = new GalrozaStateMachine(container);
            // The machine is returned so each test can hold it with GC.KeepAlive; Prism's default
            // subscriptions hold the subscriber only weakly, so it could otherwise be collected
            // mid-test.
            stateMachine.SubscribeToAppEvents();
            return stateMachine;
        }

        private static MachineOptions Options() =>
            new MachineOptions { MachineType = MachineType.Horizontal, MachineUnit = MachineUnit.NewV1, MachineGuid = "machine-1" };

        /// <summary>
        /// Each client gets its own aggregator and no database or dashboard.
        /// </summary>
        private static Session Client(string first, string last) =>
            Session.FromUser(new EventAggregator(), Options(), null, new User { FirstName = first, LastName = last }, false);

        private static Routine TwoExercises()
        {
            var routine = Routine.Custom;
            routine.Exercises.Add(new RoutineExercise { Index = 0, Exercise = ExerciseType.Row });
            routine.Exercises.Add(new RoutineExercise { Index = 1, Exercise = ExerciseType.FlatPress });
            return routine;
        }

        [Fact]
        public void DemoModeSkipsTheDashboardAndKeepsItsWorkoutInMemory()
        {
            StopAt<ReadyForRoutineScreen>();
            StopAt<ReadyForExerciseScreen, ExerciseType>();
            var stateMachine = StartStateMachine(Options());

            // Demo mode goes straight to the routine screen, and its session cannot make changes.
            Assert.Equal(typeof(ReadyForRoutineScreen), Publish(() => _events.GetEvent<EnteredDemoMode>().Publish()).ScreenEvent);
            var demo = _sessions.CurrentSession;
            Assert.True(demo.IsDemoMode);
            Assert.False(_sessions.CanMakeChanges);

            var routine = TwoExercises();
            // Finishing the routine screen starts the routine, and Publish stops at the first
            // exercise screen.
            Publish(() => _events.GetEvent<RoutineScreenFinished>().Publish(routine));
            var set = demo.ExerciseSetService.CreateNewSet(ExerciseType.Row);
            set.ElapsedSeconds = 20;
            set.ExerciseDate = DateTime.Now;
            demo.ExerciseSetService.SaveExerciseSet(set).GetAwaiter().GetResult();
            // Marking the set performed links it to the routine's current exercise.
            demo.MarkCurrentExercisePerformed(set);

            // The routine was stored with the set's id on its first exercise, and the set read
            // back is the same object, so demo data stays in memory.
            var stored = Assert.Single(demo.RoutineService.GetRoutinesAfterTime(DateTime.Now.AddHours(-1)));
            Assert.Equal(set.Id, stored.Exercises[0].ExerciseSetId);
            Assert.Same(set, Assert.Single(demo.ExerciseSetService.GetExercisesByTime(DateTime.Now, TimeSpan.FromHours(1))));
            GC.KeepAlive(stateMachine);
        }

        [Fact]
        public void ARoutineGoesThroughItsExercisesThenToTheSummaryAndBackToEditing()
        {
            StopAt<ReadyForExerciseScreen, ExerciseType>();
            StopAt<ReadyForWorkoutSummary>();
            StopAt<ReadyForRoutineScreen>();
            var stateMachine = StartStateMachine(Options());
            var session = Session.FromDemoMode(_events, Options());
            _sessions.UpdateCurrentSession(session);

            var routine = TwoExercises();
            // The first exercise is Row, and the exercise screen's back label reads "Routine".
            Assert.Equal(ExerciseType.Row, Publish(() => _events.GetEvent<RoutineScreenFinished>().Publish(routine)).Payload);
            Assert.Equal("Routine", session.BackLabel);
            // On the last exercise the next label reads "Finish", and one more Next goes to the
            // summary.
            Assert.Equal(ExerciseType.FlatPress, Publish(() => _events.GetEvent<NextAfterExercise>().Publish()).Payload);
            Assert.True(session.OnLastExercise);
            Assert.Equal("Finish", session.NextLabel);
            Assert.Equal(typeof(ReadyForWorkoutSummary), Publish(() => _events.GetEvent<NextAfterExercise>().Publish()).ScreenEvent);
            // Back from the summary lands on Row; a second Back leaves the exercises for the
            // routine screen in edit mode.
            Assert.Equal(ExerciseType.Row, Publish(() => _events.GetEvent<BackFromExercise>().Publish()).Payload);

            Assert.Equal(typeof(ReadyForRoutineScreen), Publish(() => _events.GetEvent<BackFromExercise>().Publish()).ScreenEvent);
            Assert.Equal(RoutineEditType.EditRoutine, session.RoutineEditType);

            // Coming back to the routine continues at its first exercise not yet done.
            routine.Exercises[0].ExerciseSetId = 7;
            // Row now has a set id, so the routine resumes at FlatPress; ending the routine goes
            // straight to the summary.
            Assert.Equal(ExerciseType.FlatPress, Publish(() => _events.GetEvent<RoutineScreenFinished>().Publish(routine)).Payload);
            Assert.Equal(typeof(ReadyForWorkoutSummary), Publish(() => _events.GetEvent<EndedRoutine>().Publish()).ScreenEvent);
            GC.KeepAlive(stateMachine);
        }

        [Fact]
        public void SwitchingAndEndingSessionsContinueTheOtherClientsThenGoHome()
        {
            Record<SessionSwitching>();
            StopAt<ReadyForRoutineScreen>();
            StopAt<ReadyForExerciseScreen, ExerciseType>();
            StopAt<ReadyForHomeScreen>();
            var stateMachine = StartStateMachine(Options());
            var ann = Client("Ann", "Smith");
            var bob = Client("Bob", "Stone");
            _sessions.UpdateCurrentSession(ann);
            // Bob is made current last; NoDashboards lets the clients make changes.
            _sessions.UpdateCurrentSession(bob);
            _sessions.NoDashboards();
            Assert.True(_sessions.CanMakeChanges);

            // Ann had started her routine; switching back to her continues it where she was.
            ann.CurrentRoutine = TwoExercises();
            ann.CurrentRoutine.Exercises[0].ExerciseSetId = 3;
            // Switching to Ann publishes SessionSwitching exactly once, makes her current and
            // shows her routine's exercise screen with Row.
            Assert.Equal(ExerciseType.Row, Publish(() => _events.GetEvent<SessionSwitched>().Publish(ann)).Payload);
            Assert.Equal(new[] { typeof(SessionSwitching) }, _seen);
            Assert.Same(ann, _sessions.CurrentSession);

            // Ending Ann's session leaves Bob as the only session and shows his routine screen;
            // ending his leaves no session and CanMakeChanges null, and goes home.
            Assert.Equal(typeof(ReadyForRoutineScreen), Publish(() => _events.GetEvent<CurrentSessionEnded>().Publish()).ScreenEvent);
            Assert.Same(bob, Assert.Single(_sessions.Sessions));
            Assert.Equal(typeof(ReadyForHomeScreen), Publish(() => _events.GetEvent<CurrentSessionEnded>().Publish()).ScreenEvent);
            Assert.Null(_sessions.CurrentSession);
            Assert.Null(_sessions.CanMakeChanges);
            GC.KeepAlive(stateMachine);
        }

        [Fact]
        public void BackingOutOfSignUpReturnsToWhereItStarted()
        {
            StopAt<ReadyForHomeScreen>();
            StopAt<WantSingleUserSession>();
            var stateMachine = StartStateMachine(Options());

            // Backing out of sign-up returns to the entry point recorded here: home for a local
            // sign-up, single-client login for that entry.
            _sessions.SigningUpFrom(SignupEntryPoint.LocalSignup);
            Assert.Equal(typeof(ReadyForHomeScreen), Publish(() => _events.GetEvent<BackToSignupEntryPoint>().Publish()).ScreenEvent);
            _sessions.SigningUpFrom(SignupEntryPoint.SingleUserClientLogin);
            Assert.Equal(typeof(WantSingleUserSession), Publish(() => _events.GetEvent<BackToSignupEntryPoint>().Publish()).ScreenEvent);
            GC.KeepAlive(stateMachine);
        }

        [Fact]
        public void TheChosenMachineTypeIsSavedAndTheStartGoesOnToTheMigrationCheck()
        {
            StopAt<ChooseMachineType>();
            StopAt<MigrationCheckNeeded>();
            var options = Options();
            // With the machine type unknown, the start asks for one before the migration check.
            options.MachineType = MachineType.Unknown;
            options.MachineUnit = MachineUnit.Metric;
            var stateMachine = StartStateMachine(options);

            Assert.Equal(typeof(ChooseMachineType), Publish(() => _events.GetEvent<CommunicationsInitialized>().Publish()).ScreenEvent);
            Assert.Equal(typeof(MigrationCheckNeeded),
                Publish(() => _events.GetEvent<MachineTypeChosen>().Publish(MachineType.Vertical)).ScreenEvent);
            // Choosing a type also moves the Metric unit to NewV1 on the same options object.
            Assert.Equal(MachineUnit.NewV1, options.MachineUnit);

            // The runtime configuration is saved in the writable folder as the options change.
            var file = ConfigJsonIO.GetFilename(Services.FilePaths.Paths.WritablePath);
            // The file is written some time after the change, so it is polled for up to 10
            // seconds; ReadSavedType gives null for a missing or unreadable file, so the loop
            // simply tries again.
            var deadline = DateTime.Now.AddSeconds(10);
            while (ReadSavedType(file) != MachineType.Vertical && DateTime.Now < deadline)
            {
                Thread.Sleep(50);
            }
            Assert.Equal(MachineType.Vertical, ReadSavedType(file));
            // Once the type is known, the start goes straight to the migration check.
            Assert.Equal(typeof(MigrationCheckNeeded), Publish(() => _events.GetEvent<CommunicationsInitialized>().Publish()).ScreenEvent);
            GC.KeepAlive(stateMachine);
        }

        [Fact]
        public void EstopStatusChangesAreStoredWithTheirContextInAndOutOfARoutine()
        {
            using (var database = new FirebirdDatabase())
            {
                var stateMachine = StartStateMachine(Options(), database);
                // Published with no session, so this record's context says NotInSession.
                _events.GetEvent<EstopStatusChanged>().Publish(EstopStatus.EstopTriggered);

                var ann = Client("Ann", "Smith");
                _sessions.UpdateCurrentSession(ann);
                ann.CurrentRoutine = TwoExercises();
                // Now a session with a routine is current, and the context names both.
                _events.GetEvent<EstopStatusChanged>().Publish(EstopStatus.NeedsAllClear);

                // Reads the records awaiting cloud sync straight from the database.
                var stored = database.Wrapper.RunInSession(f => f.Get<EstopStatusEventDao>().GetEventsThatNeedSyncing());
                Assert.Equal(new[] { EstopStatus.EstopTriggered, EstopStatus.NeedsAllClear }, stored.Select(e => e.Status));
                Assert.Contains("NotInSession", stored[0].Context);
                Assert.Contains("UserSession", stored[1].Context);
                Assert.Contains("CurrentRoutine", stored[1].Context);
                // The context is longer than 255 characters, so it has to be stored whole.
                Assert.True(stored[1].Context.Length > 255);
                Assert.All(stored, e => Assert.Equal("machine-1", e.MachineGuid));
                GC.KeepAlive(stateMachine);
            }
        }

        /// <summary>
        /// Collects logged statuses under a lock, since the sync cycle logs from other threads.
        /// </summary>
        private sealed class StatusLog : IOpsLogger
        {
            public List<(ICategoryKey Key, IStatusDetails Details)> Statuses { get; } = new List<(ICategoryKey, IStatusDetails)>();

            public void LogStatusImpl(string component, ICategoryKey key, IStatusDetails details)
            {
                lock (Statuses) Statuses.Add((key, details));
            }

            public void RegisterComponentImpl(string component)
            {
            }
        }

        [Fact]
        public void EachEstopsCloudSyncCycleReportsThatItFailed()
        {
            var log = new StatusLog();
            // The machine-wide upload of all user data; each estop's sync cycle is counted by its
            // Failed status under this key.
            var syncCycle = new SyncCategoryKey(SyncDirection.Upload, SyncItemType.AllUserData, "MachineWide");
            int FailedCycles()
            {
                lock (log.Statuses) return log.Statuses.Count(s => syncCycle.Equals(s.Key) && s.Details.MessageType == MessageType.Failed);
            }

            // The logger is global, so finally puts it back to null even when an assertion fails.
            OpsLogging.UseLogger(log);
            try
            {
                using (var database = new FirebirdDatabase())
                {
                    var stateMachine = StartStateMachine(Options(), database);
                    _events.GetEvent<EstopStatusChanged>().Publish(EstopStatus.EstopTriggered);
                    // Counts are cumulative, so the second estop must bring the total to at least
                    // two.
                    Assert.True(Wait.Until(() => FailedCycles() >= 1));

                    _events.GetEvent<EstopStatusChanged>().Publish(EstopStatus.NeedsAllClear);
                    Assert.True(Wait.Until(() => FailedCycles() >= 2));
                    GC.KeepAlive(stateMachine);
                }
            }
            finally
            {
                OpsLogging.UseLogger(null);
            }
        }

        /// <summary>
        /// Returns null while the file is missing, half-written or not loadable, so callers keep
        /// polling.
        /// </summary>
        private static MachineType? ReadSavedType(string file)
        {
            try
            {
                return File.Exists(file) ? ConfigJsonIO.Load(file)?.Options?.MachineType : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
