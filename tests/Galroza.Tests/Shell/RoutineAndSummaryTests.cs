/*
 * Tests a signed-in client's flows against a real test database: paging and note saving on the
 * dashboard, a routine built on the routine screen and offered again with its progress, and the
 * summary's order and times. The constructor puts this class's options into
 * GloballyAvailableMachineOptions, saves Ann and opens her session with a dashboard. Perform saves
 * a set synchronously through her session, and WaitFor polls for work the view models finish on
 * their own. Each test gets its own database, which is disposed after it.
 */
using System;
using System.Linq;
using System.Threading;
using Galroza.Config;
using Galroza.Data.Domain;
using Galroza.Infrastructure.Events;
using Galroza.Model;
using Galroza.Services;
using Galroza.Services.DataMongering;
using Galroza.Services.DataSync.DataRetrieval;
using Galroza.Services.Session;
using Galroza.Tests.Data;
using Galroza.ViewModels;
using Prism.Events;
using Xunit;

namespace Galroza.Tests.Shell
{
    public class RoutineAndSummaryTests : IDisposable
    {
        private readonly FirebirdDatabase _db = new FirebirdDatabase();
        private readonly IEventAggregator _events = new EventAggregator();
        private readonly MachineOptions _options = new MachineOptions { MachineType = MachineType.Horizontal, MachineGuid = "machine-1", LocationId = 3 };
        private readonly Session _session;

        public RoutineAndSummaryTests()
        {
            // A static setting, set before the session is created so code that reads the global
            // options sees these.
            GloballyAvailableMachineOptions.MachineOptions = _options;
            var user = _db.SaveUser(new User { FirstName = "Ann", LastName = "Smith", CreateDate = DateTime.Now });
            _session = Session.FromUser(_events, _options, _db.Wrapper, user, includeDashboard: true);
        }

        public void Dispose() => _db.Dispose();

        /// <summary>
        /// Presets are for the Horizontal machine; existing opens the screen on a given routine.
        /// </summary>
        private PreferredRoutineScreenViewModel RoutineScreen(Routine existing = null) =>
            new PreferredRoutineScreenViewModel(_events, _session.RoutineService, Routine.GetRoutinesForMachine(_options.MachineType),
                new ExerciseSelectionService(_options), existing, _session.RoutineBackLabel);

        private ExerciseSet Perform(ExerciseType exercise, DateTime when, double seconds)
        {
            var set = _session.ExerciseSetService.CreateNewSet(exercise);
            set.ExerciseDate = when;
            set.ElapsedSeconds = seconds;
            _session.ExerciseSetService.SaveExerciseSet(set).GetAwaiter().GetResult();
            return set;
        }

        /// <summary>
        /// Polls every 20 ms for up to 10 seconds, then asserts once more so a timeout fails the
        /// test.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < deadline)
            {
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        [Fact]
        public void TheDashboardPagesThroughPastSetsAndSavesEditedNotes()
        {
            // 25 Row sets, one minute apart, running back from now.
            for (var i = 0; i < 25; i++)
            {
                Perform(ExerciseType.Row, DateTime.Now.AddMinutes(-i), 30);
            }

            var dashboard = new DashboardViewModel(_events, _session, _session.ExerciseSetService,
                new LocationDataRetriever(null), new UserDataRetriever());
            // The first page holds 20 sets; loading more brings in the other 5.
            WaitFor(() => dashboard.DataLoader?.Items.Count == 20);
            dashboard.LoadMoreCommand.Execute();
            WaitFor(() => dashboard.DataLoader.Items.Count == 25);

            var newest = dashboard.DataLoader.Items[0];
            dashboard.ShowEditNotesCommand.Execute(newest);
            dashboard.NotesViewModel.SaveNotesCommand.Execute("Felt strong");
            dashboard.NotesViewModel.CloseCommand.Execute();

            // A second session over the same database reads the notes back from storage, not from
            // the dashboard's object.
            var reader = Session.FromUser(_events, _options, _db.Wrapper, _session.User, true).ExerciseSetService;
            WaitFor(() => reader.GetBySetId(newest.Id).Notes == "Felt strong");
            Assert.False(dashboard.NotesBoxVisible);
        }

        [Fact]
        public void ARoutineBuiltOnTheRoutineScreenIsStoredAndOfferedAgainWithItsProgress()
        {
            Routine finished = null;
            _events.GetEvent<RoutineScreenFinished>().Subscribe(r => finished = r);
            var screen = RoutineScreen();
            // Next is disabled while the routine is empty.
            Assert.False(screen.NextCommand.CanExecute());
            screen.AddExerciseCommand.Execute(ExerciseType.Row);
            screen.AddExerciseCommand.Execute(ExerciseType.LegPress);
            screen.NextCommand.Execute();

            // The routine from the Next event is started, and a Row set marks its first exercise
            // as done.
            _session.StartRoutine(finished);
            _session.MarkCurrentExercisePerformed(Perform(ExerciseType.Row, DateTime.Now, 40));
            screen.Dispose();

            // A new screen opens on the stored routine: Row is done, the first unfinished exercise
            // is at index 1, and back leads to the dashboard because the session has one.
            var again = RoutineScreen();
            Assert.Equal(new[] { ExerciseType.Row, ExerciseType.LegPress }, again.CurrentRoutine.Exercises.Select(e => e.Exercise));
            Assert.True(again.CurrentRoutine.Exercises[0].IsDone);
            Assert.Equal(1, again.CurrentRoutine.FirstUnfinishedExercise);
            Assert.Equal("Dashboard", again.BackLabel);
        }

        [Fact]
        public void TheSummaryShowsTheWorkoutsSetsInRoutineOrderWithTheirTimes()
        {
            var routine = Routine.Custom;
            routine.Exercises.Add(new RoutineExercise { Index = 0, Exercise = ExerciseType.LegPress });
            routine.Exercises.Add(new RoutineExercise { Index = 1, Exercise = ExerciseType.Row });
            _session.StartRoutine(routine);
            var start = DateTime.Now.AddMinutes(-30);
            Perform(ExerciseType.Row, start, 60);
            Perform(ExerciseType.LegPress, start.AddMinutes(5), 30);
            Perform(ExerciseType.LegPress, start.AddMinutes(10), 30);
            // Zero seconds, so it is left out.
            Perform(ExerciseType.Row, start.AddMinutes(-5), 0);
            // Two days old, so it falls outside this workout.
            Perform(ExerciseType.Row, DateTime.Now.AddDays(-2), 45);

            var summary = new SummaryScreenViewModel(_events,
                new SummarySeriesDataService(_session.ExerciseSetService, _session.RoutineService));

            // Series follow routine order, LegPress then Row, even though Row was done first.
            Assert.Equal(new[] { ExerciseType.LegPress, ExerciseType.Row },
                summary.Series.Select(series => series.First().RawExercise.Exercise));
            Assert.Equal(new[] { 60.0, 30, 30 }, summary.FlattenedSeriesData.Select(s => s.ElapsedSeconds));
            // From the Row set's start to the end of the last LegPress set: 10 minutes plus its 30
            // seconds.
            Assert.Equal(TimeSpan.FromMinutes(10) + TimeSpan.FromSeconds(30),
                summary.FlattenedSeriesData.Last().StartTime + summary.FlattenedSeriesData.Last().ElapsedTime - summary.FlattenedSeriesData.First().StartTime);
        }
    }
}
