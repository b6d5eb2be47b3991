/*
 * Defines how the screen behaves once a set has ended. ApplyState stops recording, saves the set,
 * plays the after-set sound, and switches the graph and buttons to a review layout. GoBack saves
 * the current set before moving back, and GoNext asks the view model to move on. Start, finish and
 * cancel do nothing in this state.
 */
using Galroza.GraphMode.Strategy;

namespace Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress
{
    public class AfterExerciseState : IExerciseState
    {
        private readonly IExerciseViewModel _context;

        public AfterExerciseState(IExerciseViewModel context)
        {
            _context = context;
        }
        public void StartExercise()
        {
        }

        public void FinishExercise()
        {
        }

        public void CancelExercise()
        {
        }

        public void GoBack()
        {
            _context.GoBackWhileSavingCurrentSet();
        }

        public void GoNext()
        {
            _context.TransitionNext();
        }

        /// <summary>
        /// The method is async void, so the caller gets control back at the first unfinished await.
        /// Every step after the save runs only once SaveExerciseSetDetails completes, and any
        /// exception from it is not returned to the caller.
        /// </summary>
        public async void ApplyState()
        {
            _context.OnStop();
            await _context.SaveExerciseSetDetails();
            _context.PlayAfterSetSound();
            _context.ProtocolTableVisible = true;
            _context.GraphParams.ScrollingStrategy = new PostExerciseScrollingStrategy();
            _context.GraphParams.SecondaryScrollingStrategy = new PostExerciseScrollingStrategy();
            _context.GraphParams.WidthStrategy = new PostExerciseWidthStrategy();
            _context.GraphParams.SecondaryWidthStrategy = new PostExerciseWidthStrategy();

            _context.AdjustParameterVisible = false;
            _context.ShowFullExerciseTimeSpan();
            // This must follow ShowFullExerciseTimeSpan, which sets CurrentTimeColumn to
            // NumColumns. The peaks-and-valleys marker therefore lands on column 10, the graph's
            // right edge.
            _context.GraphParams.PeaksValleysLargeCurrentColumn = _context.GraphParams.CurrentTimeColumn;
            _context.BackVisible = _context.CanGoBack;
            _context.StartVisible = false;
            _context.StopVisible = false;
            _context.FinishVisible = true;
            _context.CancelVisible = false;
            _context.CanEndRoutine = true;
            _context.CanAddExercise = true;
            _context.ForceCanBeVisible = false;
            _context.ResetCanBeVisible = true;
            _context.UpdateResetVisible();

            // SpeedVisible exists only on the concrete ExerciseViewModel, so other
            // IExerciseViewModel implementations skip this step.
            if (_context is ExerciseViewModel exerciseViewModel)
            {
                exerciseViewModel.SpeedVisible = true;
            }
            _context.AdjustSpeedVisible = false;
            _context.ToggleMaxSubsetVisible = true;
            _context.RaisePropertyChanged(nameof(ExerciseViewModel.ForceVisible));
            _context.UpdateDifferenceVisible();
        }

        /// <summary>
        /// Differences show only when the previous intensity is above zero; a PreviousIntensity of
        /// 0 hides them.
        /// </summary>
        public bool AreDifferencesVisible()
        {
            return _context.SetValues.PreviousIntensity > 0;
        }
    }
}
