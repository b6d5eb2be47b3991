/*
 * Hooks a movement mode implements to join the set lifecycle: starting, stopping and cancelling,
 * plus a cancelled pre-exercise countdown.
 */
using System;
using System.Threading.Tasks;
using Galroza.Screens.ExerciseScreen.Calibration;
using Galroza.Services.ForceCell.Interfaces;

namespace Galroza.Screens.ExerciseScreen.MovementMode {
    public interface IHookedMovementMode {
        void OnSetStarting();
        Task BeforeSetStarting(Action toDoWhenReady);
        void OnSetStopping();
        Task OnSetStopped();
        void OnCancelling();
        Task OnCancelled();
        Task OnPreExerciseCountdownCancelled();
    }
}
