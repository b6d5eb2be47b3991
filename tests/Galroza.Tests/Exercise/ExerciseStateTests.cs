/*
 * Tests the exercise-state objects against a RecordingExerciseScreen, judged by its visibility
 * flags, its current ExerciseState and its recorded calls. Build creates one before, during and
 * after state on a shared screen and stores each in the screen's slots, because transitions are
 * expected to move the screen to the state found there. Tests then call state methods and assert
 * the next state, which screen actions ran and which calls throw InvalidOperationException.
 */
using System;
using System.Threading.Tasks;
using Galroza.GraphMode.Strategy;
using Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress;
using Xunit;

namespace Galroza.Tests.Exercise
{
    public class ExerciseStateTests
    {
        private static (RecordingExerciseScreen Screen, BeforeExerciseState Before, DuringExerciseState During, AfterExerciseState After) Build()
        {
            var screen = new RecordingExerciseScreen();
            var before = new BeforeExerciseState(screen);
            var during = new DuringExerciseState(screen);
            var after = new AfterExerciseState(screen);
            screen.BeforeState = before;
            screen.DuringState = during;
            screen.AfterState = after;
            return (screen, before, during, after);
        }

        [Fact]
        public async Task ASetGoesFromStartToStopToASaveBeforeTheResultSound()
        {
            var (screen, before, during, after) = Build();
            // Set so the test can expect BackVisible to follow CanGoBack when the before state
            // applies.
            screen.CanGoBack = true;

            before.ApplyState();
            Assert.True(screen.StartVisible);
            Assert.False(screen.StopVisible);
            Assert.True(screen.BackVisible);
            // Before a set starts, the graph is expected to use the pre-exercise scrolling
            // strategy.
            Assert.IsType<PreExerciseScrollingStrategy>(screen.GraphParams.ScrollingStrategy);

            before.StartExercise();
            Assert.Same(during, screen.ExerciseState);

            during.FinishExercise();
            Assert.Same(after, screen.ExerciseState);

            // The filter keeps PlayAfterSetSound, yet the expected list lacks it. With Saving
            // never completed, this shows the result sound must wait for the save to finish, after
            // OnStop and the save call.
            await Task.Run(after.ApplyState);
            Assert.Equal(new[] { "OnStop", "SaveExerciseSetDetails" }, screen.Calls.FindAll(c => c is "OnStop" or "SaveExerciseSetDetails" or "PlayAfterSetSound"));
        }

        [Fact]
        public void CancellingDuringASetClearsItAndReturnsToBefore()
        {
            var (screen, _, during, _) = Build();

            // Cancelling is expected to call OnCancel and move the screen back to the before state
            // it holds.
            during.CancelExercise();

            Assert.Contains("OnCancel", screen.Calls);
            Assert.Same(screen.BeforeState, screen.ExerciseState);
        }

        [Fact]
        public void BeforeTheSetOnlyStartAndBackAreAllowed()
        {
            var (screen, before, _, _) = Build();

            Assert.Throws<InvalidOperationException>(() => before.FinishExercise());
            Assert.Throws<InvalidOperationException>(() => before.CancelExercise());
            Assert.Throws<InvalidOperationException>(() => before.GoNext());

            before.GoBack();
            // Going back before a set is expected to leave without saving and to make no other
            // call.
            Assert.Equal(new[] { "GoBackWithoutSavingCurrentSet" }, screen.Calls);
        }

        [Fact]
        public void AfterTheSetBackAndNextKeepTheSavedSet()
        {
            var (screen, _, _, after) = Build();

            after.GoBack();
            after.GoNext();
            // StartExercise after a set is expected to record nothing, so only the back and next
            // calls appear.
            after.StartExercise();

            Assert.Equal(new[] { "GoBackWhileSavingCurrentSet", "TransitionNext" }, screen.Calls);
        }

        [Fact]
        public void APastSetUnderReviewCannotBeStartedStoppedOrCancelled()
        {
            var screen = new RecordingExerciseScreen();
            var summary = new ExerciseSummaryState(screen);

            Assert.Throws<InvalidOperationException>(() => summary.StartExercise());
            Assert.Throws<InvalidOperationException>(() => summary.FinishExercise());
            Assert.Throws<InvalidOperationException>(() => summary.CancelExercise());

            // A past set under review goes back while saving and moves next, just like the after
            // state.
            summary.GoBack();
            summary.GoNext();
            Assert.Equal(new[] { "GoBackWhileSavingCurrentSet", "TransitionNext" }, screen.Calls);
        }
    }
}
