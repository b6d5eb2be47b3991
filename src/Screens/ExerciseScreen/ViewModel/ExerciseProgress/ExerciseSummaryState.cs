/*
 * Sets up a summary view of a set. ApplyState rebuilds the protocol from the summary, shows the
 * full exercise time span, and switches both graphs to post-exercise scrolling and width. Start,
 * finish and cancel throw InvalidOperationException. GoBack saves the current set before moving
 * back, and GoNext asks the view model to move on. Unlike AfterExerciseState, entering this state
 * does not stop, save or play a sound.
 */
using System;
using Galroza.GraphMode.Strategy;

namespace Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress
{
    public class ExerciseSummaryState : IExerciseState
    {
        private readonly IExerciseViewModel _context;

        public ExerciseSummaryState(IExerciseViewModel context)
        {
            _context = context;
        }

        public void StartExercise()
        {
            throw new InvalidOperationException("We don't do start from a summary screen!");
        }

        public void FinishExercise()
        {
            throw new InvalidOperationException("We don't do stop from a summary screen!");
        }

        public void CancelExercise()
        {
            throw new InvalidOperationException("We don't do cancel from a summary screen!");
        }

        public void GoBack()
        {
            _context.GoBackWhileSavingCurrentSet();
        }

        public void GoNext()
        {
            _context.TransitionNext();
        }

        public void ApplyState()
        {
            // ForceVisible is raised by name on ExerciseViewModel so bindings re-read it when this
            // state is entered.
            _context.RaisePropertyChanged(nameof(ExerciseViewModel.ForceVisible));
            _context.ProtocolTableVisible = true;
            _context.BackVisible = _context.CanGoBack;
            _context.StartVisible = false;
            _context.StopVisible = false;
            // Finish is tied to CanGoNext here, rather than always shown as in AfterExerciseState.
            _context.FinishVisible = _context.CanGoNext;
            _context.CancelVisible = false;
            _context.ResetCanBeVisible = false;
            _context.UpdateResetVisible();
            _context.CanEndRoutine = true;
            _context.CanAddExercise = true;
            _context.ForceCanBeVisible = false;
            if (_context is ExerciseViewModel exerciseViewModel)
            {
                exerciseViewModel.SpeedVisible = true;
            }
            _context.AdjustSpeedVisible = false;
            _context.ToggleMaxSubsetVisible = true;
            _context.UpdateDifferenceVisible();
            _context.AdjustParameterVisible = false;
            // This must come before ShowFullExerciseTimeSpan, which reads
            // Protocol.CalculatePostWorkoutTimeSpan to size the graph.
            _context.SetupProtocolFromSummary();
            _context.ShowFullExerciseTimeSpan();
            // As in AfterExerciseState, CurrentTimeColumn is now NumColumns (10), so the marker
            // sits at the right edge.
            _context.GraphParams.PeaksValleysLargeCurrentColumn = _context.GraphParams.CurrentTimeColumn;
            _context.GraphParams.ScrollingStrategy = new PostExerciseScrollingStrategy();
            _context.GraphParams.SecondaryScrollingStrategy = new PostExerciseScrollingStrategy();
            _context.GraphParams.WidthStrategy = new PostExerciseWidthStrategy();
            _context.GraphParams.SecondaryWidthStrategy = new PostExerciseWidthStrategy();
        }

        /// <summary>
        /// As in AfterExerciseState, differences show only when PreviousIntensity is above zero.
        /// </summary>
        public bool AreDifferencesVisible() => _context.SetValues.PreviousIntensity > 0;
    }
}
