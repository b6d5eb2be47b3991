/*
 * Drives the screen while a set is running. ApplyState shows stop and cancel and hides back, start
 * and finish. It also blocks ending the routine or adding an exercise, starts metric accumulation
 * and sets the graph maximum. FinishExercise moves to AfterState, and CancelExercise runs OnCancel
 * first and then returns to BeforeState. Start, back and next are ignored in this state.
 */
using Galroza.GraphMode.Strategy;

namespace Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress
{
    public class DuringExerciseState : IExerciseState
    {
        private readonly IExerciseViewModel _context;

        public DuringExerciseState(IExerciseViewModel context)
        {
            _context = context;
        }

        public void StartExercise()
        {
        }

        public void FinishExercise()
        {
            _context.SetExerciseState(_context.AfterState);
        }

        public void CancelExercise()
        {
            // OnCancel runs before the state change, while this state is still the current one.
            _context.OnCancel();
            _context.SetExerciseState(_context.BeforeState);
        }

        public void GoBack()
        {
        }

        public void GoNext()
        {
        }

        public void ApplyState()
        {
            _context.ProtocolTableVisible = true;
            _context.GraphParams.ScrollingStrategy = new DuringExerciseScrollingStrategy();
            _context.GraphParams.SecondaryScrollingStrategy = new DuringExerciseScrollingStrategy();
            _context.AdjustParameterVisible = false;
            _context.ExerciseMetrics.StartAccumulating();
            _context.StartVisible = false;
            _context.StopVisible = true;
            _context.FinishVisible = false;
            _context.BackVisible = false;
            _context.CancelVisible = true;
            _context.CanEndRoutine = false;
            _context.CanAddExercise = false;
            _context.ForceCanBeVisible = true;
            _context.ResetCanBeVisible = false;
            _context.UpdateResetVisible();

            if (_context is ExerciseViewModel exerciseViewModel)
            {
                exerciseViewModel.SpeedVisible = true;
            }
            _context.AdjustSpeedVisible = false;
            _context.ToggleMaxSubsetVisible = false;
            // The graph range runs from 0 up to SetValues.Max as it stands when the state is
            // applied.
            _context.SetGraphMax(0, _context.SetValues.Max);
            _context.GraphParams.PeaksValleysLargeCurrentColumn = 6;
            // This is called last, after every flag and graph setting above is in place.
            _context.ExerciseSetStarted();
        }

        public bool AreDifferencesVisible()
        {
            return false;
        }
    }
}
