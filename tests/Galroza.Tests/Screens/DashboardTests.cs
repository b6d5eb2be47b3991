/*
 * Tests the dashboard view model over a session with saved exercise history. The constructor saves
 * one user and 28 sets one hour apart, every tenth a belt squat and the rest rows, so filtering
 * and newest-first order have known answers. NoCloudData serves as both the cloud source and the
 * user-stats source; a user-data source that always fails shows the dashboard still loads past
 * sets without stats.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Data;
using Galroza.Data.Domain;
using Galroza.Infrastructure.Events;
using Galroza.Model;
using Galroza.Services.Session;
using Galroza.Tests.Data;
using Galroza.ViewModels;
using Prism.Events;
using Xunit;

namespace Galroza.Tests.Screens
{
    public class DashboardTests : IDisposable
    {
        private readonly FirebirdDatabase _db = new FirebirdDatabase();
        private readonly EventAggregator _events = new EventAggregator();
        private readonly NoCloudData _cloud = new NoCloudData();
        private readonly Session _session;

        public DashboardTests()
        {
            var user = _db.SaveUser(new User { FirstName = "Dash", LastName = "Board" });
            var options = new MachineOptions { MachineType = MachineType.Omni, MachineGuid = "machine-1" };
            _session = Session.FromUser(_events, options, _db.Wrapper, user, includeDashboard: true);

            var day = new DateTime(2024, 3, 1, 8, 0, 0);
            // Sets 0, 10 and 20 are belt squats, giving 3; the other 25 are rows.
            for (var i = 0; i < 28; i++)
            {
                var set = _session.ExerciseSetService.CreateNewSet(i % 10 == 0 ? ExerciseType.BeltSquat : ExerciseType.Row);
                set.ExerciseDate = day.AddHours(i);
                set.LastUpdate = set.ExerciseDate;
                set.ElapsedSeconds = 30;
                _session.ExerciseSetService.SaveExerciseSet(set).Wait();
            }
        }

        public void Dispose() => _db.Dispose();

        private sealed class UnreachableUserData : IRetrieveUserData
        {
            /// <summary>
            /// Wraps an already-faulted task, so awaiting it throws TimeoutException.
            /// </summary>
            public ValueTask<UserExerciseSetsStats> RetrieveExerciseSetsStats(User user) =>
                new ValueTask<UserExerciseSetsStats>(Task.FromException<UserExerciseSetsStats>(new TimeoutException("Cloud unreachable")));
        }

        private DashboardViewModel OpenDashboard()
        {
            var vm = new DashboardViewModel(_events, _session, _session.ExerciseSetService, _cloud, _cloud);
            // The dashboard loads asynchronously; this waits until both the exercise list and the
            // stats are set.
            Wait.Until(() => vm.ExercisesPerformed != null && vm.Stats != null);
            return vm;
        }

        [Fact]
        public void DashboardShowsOneExercisesPastSetsOrAllNewestFirstThenMovesOn()
        {
            var vm = OpenDashboard();
            Assert.True(vm.ShowingAll);
            // The newest set is number 27, saved 27 hours after the first, so it must lead the
            // list.
            Assert.Equal(new DateTime(2024, 3, 2, 11, 0, 0), vm.DataLoader.Items.First().ExerciseDate);
            Assert.Same(_cloud.Stats, vm.Stats);

            vm.SelectedSetTypeChanged.Execute(ExerciseConfiguration.Get(ExerciseType.BeltSquat, MachineType.Omni));
            Assert.False(vm.ShowingAll);
            // Filtering by belt squat shows exactly the 3 belt-squat sets.
            Assert.Equal(3, vm.DataLoader.Items.Count);
            Assert.All(vm.DataLoader.Items, s => Assert.Equal(ExerciseType.BeltSquat, s.Exercise));

            // A null selection returns to all sets, of which the loader holds 20 of the 28.
            vm.SelectedSetTypeChanged.Execute(null);
            Assert.True(vm.ShowingAll);
            Assert.Null(vm.SelectedPastSetType);
            Assert.Equal(20, vm.DataLoader.Items.Count);

            var routineSetup = 0;
            var ended = 0;
            _events.GetEvent<Galroza.Events.BeganRoutineSetup>().Subscribe(() => routineSetup++);
            _events.GetEvent<CurrentSessionEnded>().Subscribe(() => ended++);
            vm.ContinueCommand.Execute();
            vm.BackCommand.Execute();
            // Continuing and then going back raise one routine-setup event and one session-ended
            // event between them.
            Assert.Equal((1, 1), (routineSetup, ended));
        }

        [Fact]
        public void DashboardStillShowsThePastSetsWhenTheStatsCannotBeRead()
        {
            var vm = new DashboardViewModel(_events, _session, _session.ExerciseSetService, _cloud, new UnreachableUserData());
            // Only the exercise list is awaited, since Stats stays null when retrieval fails.
            Wait.Until(() => vm.ExercisesPerformed != null);

            Assert.True(vm.ShowingAll);
            Assert.Null(vm.Stats);
        }
    }
}
