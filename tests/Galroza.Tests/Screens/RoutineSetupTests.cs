/*
 * Tests the routine-building screen view model by driving its commands on demo-mode sessions that
 * need no database. Each test opens a PreferredRoutineScreenViewModel through OpenRoutineScreen,
 * on the same event aggregator the test uses. The tests check where added exercises land, how
 * index numbers follow moves and removals, which items may be dragged, how a preset is chosen, and
 * that the current routine is published for saving on a session switch until the view model is
 * disposed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Galroza.Config;
using Galroza.Data.Domain;
using Galroza.Infrastructure.Events;
using Galroza.Model;
using Galroza.Services;
using Galroza.Services.Session;
using Galroza.Services.Session.Events;
using Galroza.ViewModels;
using Prism.Events;
using Xunit;

namespace Galroza.Tests.Screens
{
    public class RoutineSetupTests
    {
        /// <summary>
        /// Shared by the session, the view model and the test's own subscriptions, so events
        /// published here reach the view model.
        /// </summary>
        private readonly EventAggregator _events = new EventAggregator();
        private readonly MachineOptions _options = new MachineOptions { MachineType = MachineType.Omni, MachineGuid = "machine-1" };

        /// <summary>
        /// The presets come from the DualInroadLowerStart machine type, not from _options; the
        /// second test relies on that list holding a single routine. Passing useThisRoutine opens
        /// the screen on an existing routine.
        /// </summary>
        private PreferredRoutineScreenViewModel OpenRoutineScreen(Session session, Routine useThisRoutine = null)
        {
            return new PreferredRoutineScreenViewModel(_events, session.RoutineService,
                Routine.GetRoutinesForMachine(MachineType.DualInroadLowerStart), new ExerciseSelectionService(_options),
                useThisRoutine, session.RoutineBackLabel);
        }

        [Fact]
        public void NewExercisesGoAfterTheDoneOnesAndOnlyNewOnesMove()
        {
            var session = Session.FromDemoMode(_events, _options);
            // Row has a set id and so counts as done; PullDown has none and is still to do.
            var started = new Routine
            {
                Name = "Started",
                Exercises = new ObservableCollection<RoutineExercise>
                {
                    new RoutineExercise { Index = 0, Exercise = ExerciseType.Row, ExerciseSetId = 4 },
                    new RoutineExercise { Index = 1, Exercise = ExerciseType.PullDown }
                }
            };
            var vm = OpenRoutineScreen(session, started);
            var exercises = vm.CurrentRoutine.Exercises;

            // The new exercise goes after the done Row and before the pending PullDown, and the
            // indexes are renumbered 0, 1, 2.
            vm.AddExerciseCommand.Execute(ExerciseType.FlatPress);
            Assert.Equal(new[] { ExerciseType.Row, ExerciseType.FlatPress, ExerciseType.PullDown }, exercises.Select(e => e.Exercise));
            Assert.Equal(new[] { 0, 1, 2 }, exercises.Select(e => e.Index));

            // The done Row can't be dragged; PullDown, not yet done, can.
            Assert.False(PreferredRoutineScreenViewModel.CanDrag(exercises[0]));
            Assert.True(PreferredRoutineScreenViewModel.CanDrag(exercises[2]));

            // A drag moves an item by taking it out and putting it back in: the order numbers follow.
            var moved = exercises[2];
            // Moving PullDown from position 2 to 1 gives Row, PullDown, FlatPress, and the indexes
            // are rewritten to match the new positions.
            exercises.RemoveAt(2);
            exercises.Insert(1, moved);
            Assert.Equal(new[] { (0, ExerciseType.Row), (1, ExerciseType.PullDown), (2, ExerciseType.FlatPress) },
                exercises.Select(e => (e.Index, e.Exercise)));

            // Removes PullDown; Shrugs then lands straight after the done Row, ahead of FlatPress.
            vm.RemoveExerciseCommand.Execute(exercises[1]);
            vm.AddExerciseCommand.Execute(ExerciseType.Shrugs);
            Assert.Equal(new[] { ExerciseType.Row, ExerciseType.Shrugs, ExerciseType.FlatPress }, exercises.Select(e => e.Exercise));
        }

        [Fact]
        public void PresetRoutinesAreChosenOverTheScreenAndTheRoutineIsKeptWhenSwitchingClients()
        {
            var session = Session.FromDemoMode(_events, _options);
            Routine kept = null;
            _events.GetEvent<RoutineNeedsSaving>().Subscribe(r => kept = r);
            // No routine is passed, so the screen starts empty and the preset list has to supply
            // the exercises.
            var vm = OpenRoutineScreen(session);

            // While the preset list is showing, the back label reads "Back"; picking a preset
            // closes the list and restores "Home".
            vm.ShowPreferredRoutinesCommand.Execute();
            Assert.Equal("Back", vm.BackLabel);
            vm.RoutineSelectedCommand.Execute(vm.SelectableRoutines.Single());
            Assert.False(vm.PreferredRoutinesVisible);
            Assert.Equal("Home", vm.BackLabel);
            Assert.Equal(new[] { ExerciseType.BeltSquat, ExerciseType.Row, ExerciseType.FlatPress, ExerciseType.PullDown },
                vm.CurrentRoutine.Exercises.Select(e => e.Exercise));

            // The view model answers a session switch by publishing its own routine instance for
            // saving.
            _events.GetEvent<SessionSwitching>().Publish();
            Assert.Same(vm.CurrentRoutine, kept);

            // Resetting first lets the next assertion show that a disposed view model no longer
            // answers the switch.
            kept = null;
            vm.Dispose();
            _events.GetEvent<SessionSwitching>().Publish();
            Assert.Null(kept);
        }
    }
}
