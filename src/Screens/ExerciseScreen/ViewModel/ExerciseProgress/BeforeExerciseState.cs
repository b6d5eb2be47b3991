/*
 * Sets up the screen before a set begins. ApplyState shows the start and parameter-adjust
 * controls, hides the protocol table, and gives both graphs pre-exercise scrolling with
 * during-exercise width. StartExercise hands the view model its DuringState. Finishing, cancelling
 * or going next throw InvalidOperationException. GoBack leaves without saving the current set,
 * unlike the after and summary states.
 */
using System;
using Galroza.GraphMode.Strategy;

namespace Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress
{
    public class BeforeExerciseState : IExerciseState
    {
        private readonly IExerciseViewModel _context;

        public BeforeExerciseState(IExerciseViewModel context)
        {
            _context = context;
        }

        public void StartExercise()
        {
            _context.SetExerciseState(_context.DuringState);
        }

        public void FinishExercise()
        {
            throw new InvalidOperationException("Can't finish an exercise that hasn't started.  UN POSSIBLE!");
        }

        public void CancelExercise()
        {
            throw new InvalidOperationException("Can't cancel an exercise that hasn't started.  UN POSSIBLE!");
        }

        public void GoBack()
        {
            _context.GoBackWithoutSavingCurrentSet();
        }

        public void GoNext()
        {
            throw new InvalidOperationException("Can't go next from before an exercise.  UN POSSIBLE!");
        }

        public void ApplyState()
        {
            _context.ProtocolTableVisible = false;
            _context.AdjustParameterVisible = true;
            _context.StartVisible = true;
            _context.StopVisible = false;
            _context.FinishVisible = false;
            _context.BackVisible = _context.CanGoBack;
            _context.CancelVisible = false;
            _context.ResetCanBeVisible = true;
            _context.UpdateResetVisible();
            _context.CanEndRoutine = true;
            _context.ForceCanBeVisible = true;
            if (_context is ExerciseViewModel exerciseViewModel)
            {
                exerciseViewModel.SpeedVisible = true;
            }
            _context.AdjustSpeedVisible = true;
            _context.CanAddExercise = true;
            // The large graph shows 10 columns with current time at column 6, and the small graph
            // shows 5 columns with current time at column 3. ShowFullExerciseTimeSpan later
            // overwrites these, moving the current column to the last one (10 and 5).
            _context.GraphParams.NumColumns = 10;
            _context.GraphParams.CurrentTimeColumn = 6;
            _context.GraphParams.PeaksValleysLargeCurrentColumn = 6;
            _context.GraphParams.NumColumnsSmall = 5;
            _context.GraphParams.CurrentTimeColumnSmall = 3;
            _context.ToggleMaxSubsetVisible = false;
            // Width already uses the during-exercise strategy, while scrolling stays pre-exercise
            // until DuringExerciseState replaces it.
            _context.GraphParams.WidthStrategy = new DuringExerciseWidthStrategy();
            _context.GraphParams.SecondaryWidthStrategy = new DuringExerciseWidthStrategy();
            _context.GraphParams.ScrollingStrategy = new PreExerciseScrollingStrategy();
            _context.GraphParams.SecondaryScrollingStrategy = new PreExerciseScrollingStrategy();
        }

        /// <summary>
        /// Differences are always hidden before a set starts.
        /// </summary>
        public bool AreDifferencesVisible()
        {
            return false;
        }
    }
}
