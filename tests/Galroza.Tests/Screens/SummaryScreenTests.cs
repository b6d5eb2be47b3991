/*
 * Tests the workout summary screen against a real test database that stores one client's routine
 * and exercise sets. The constructor fixes a start time 50 minutes back, cut to the whole minute,
 * and opens a database-backed session for a newly saved user. SaveSet and SaveWorkout place sets
 * at whole-minute offsets from that start, and SummarySeriesDataService reads them back through
 * the session's services. SummaryScreenViewModel then builds the series and formats the totals.
 * xUnit makes a new instance, and so a new database, for each test and calls Dispose afterwards.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Galroza.Config;
using Galroza.Data.Domain;
using Galroza.Infrastructure.Events;
using Galroza.Model;
using Galroza.Services.DataMongering;
using Galroza.Services.Session;
using Galroza.Tests.Data;
using Galroza.ViewModels;
using Prism.Events;
using Xunit;

namespace Galroza.Tests.Screens
{
    public class SummaryScreenTests : IDisposable
    {
        private readonly FirebirdDatabase _db = new FirebirdDatabase();
        private readonly EventAggregator _events = new EventAggregator();
        private readonly Session _session;
        private readonly DateTime _start;

        public SummaryScreenTests()
        {
            var started = DateTime.Now.AddMinutes(-50);
            // Dropping the seconds keeps every offset on a whole minute, so the expected times
            // below come out exact.
            _start = new DateTime(started.Year, started.Month, started.Day, started.Hour, started.Minute, 0);
            var user = _db.SaveUser(new User { FirstName = "Summary", LastName = "Client" });
            var options = new MachineOptions { MachineType = MachineType.Omni, MachineGuid = "machine-1" };
            _session = Session.FromUser(_events, options, _db.Wrapper, user, includeDashboard: true);
        }

        public void Dispose() => _db.Dispose();

        /// <summary>
        /// Saves a set through the session service, dated minutesIn after the start, and blocks
        /// until the save completes so the summary sees it.
        /// </summary>
        private void SaveSet(ExerciseType exercise, int minutesIn, double seconds)
        {
            var set = _session.ExerciseSetService.CreateNewSet(exercise);
            set.ExerciseDate = _start.AddMinutes(minutesIn);
            set.LastUpdate = set.ExerciseDate;
            set.ElapsedSeconds = seconds;
            _session.ExerciseSetService.SaveExerciseSet(set).Wait();
        }

        private void SaveWorkout()
        {
            // The routine starts one minute before the first set and lists BeltSquat, then Row.
            _session.RoutineService.SaveRoutine(new StoredRoutine
            {
                StartTime = _start.AddMinutes(-1),
                Exercises = new ObservableCollection<RoutineExercise>
                {
                    new RoutineExercise { Index = 0, Exercise = ExerciseType.BeltSquat },
                    new RoutineExercise { Index = 1, Exercise = ExerciseType.Row }
                }
            });
            SaveSet(ExerciseType.Row, 0, 60);
            SaveSet(ExerciseType.BeltSquat, 5, 30);
            SaveSet(ExerciseType.Row, 10, 45);
            // A zero-second set; the expected series and flattened data leave PullDown out.
            SaveSet(ExerciseType.PullDown, 15, 0);
            SaveSet(ExerciseType.FlatPress, 20, 20);
        }

        [Fact]
        public void SummaryTotalsTheWorkoutAndPutsExercisesOutsideTheRoutineAfterItByFirstDone()
        {
            SaveWorkout();
            // Shrugs at minute 2 is not in the routine.
            SaveSet(ExerciseType.Shrugs, 2, 10);
            var ended = 0;
            _events.GetEvent<CurrentSessionEnded>().Subscribe(() => ended++);

            var vm = new SummaryScreenViewModel(_events,
                new SummarySeriesDataService(_session.ExerciseSetService, _session.RoutineService));

            // Routine exercises come first in routine order; the others follow in order of when
            // they were first done, so Shrugs (minute 2) comes before FlatPress (minute 20).
            Assert.Equal(new[] { ExerciseType.BeltSquat, ExerciseType.Row, ExerciseType.Shrugs, ExerciseType.FlatPress },
                vm.Series.Select(s => s.First().ExerciseSet.Exercise));
            // The flattened data runs in time order: minutes 0, 2, 5, 10 and 20.
            Assert.Equal(new[] { ExerciseType.Row, ExerciseType.Shrugs, ExerciseType.BeltSquat, ExerciseType.Row, ExerciseType.FlatPress },
                vm.FlattenedSeriesData.Select(s => s.ExerciseSet.Exercise));
            // 60 + 10 + 30 + 45 + 20 = 165 seconds, shown as 2:45.
            Assert.Equal("2:45", vm.TotalExerciseTime);
            // Runs from the first set's start at minute 0 to the end of the last set at minute 20
            // plus 20 seconds.
            Assert.Equal("20:20", vm.TotalElapsedTime);
            // 165 seconds over the five counted sets gives 33 seconds; the zero-second set is not
            // counted.
            Assert.Equal("0:33", vm.AverageTimePerSet);

            // Continue ends the session exactly once.
            vm.ContinueCommand.Execute();
            Assert.Equal(1, ended);
        }

        [Fact]
        public void EmptyWorkoutGivesZeroTimes()
        {
            var vm = new SummaryScreenViewModel(_events,
                new SummarySeriesDataService(_session.ExerciseSetService, _session.RoutineService));

            // With nothing saved the times show 0:00 and no error is raised.
            Assert.Empty(vm.Series);
            Assert.Equal("0:00", vm.TotalElapsedTime);
            Assert.Equal("0:00", vm.AverageTimePerSet);
        }
    }
}
