/*
 * Holds no state; ManualMode exposes an instance as TripPlannerViewModel.
 */
namespace Galroza.Screens.ExerciseScreen.MovementMode.Manual
{
    public class MarkerManualModeViewModel
    {
        public MarkerManualModeViewModel()
        {
        }
    }
}
