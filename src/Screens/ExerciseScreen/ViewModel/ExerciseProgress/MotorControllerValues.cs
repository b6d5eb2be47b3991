/*
 * Holds a home position and reads the maximum speed through a supplied getter delegate on every
 * access.
 */
namespace Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress
{
    using System;

    public class MotorControllerValues
    {
        public decimal HomePosition { get; set; }
        public Func<decimal?> SpeedGetter { private get; set; }
        public decimal? MaxScx11Speed => SpeedGetter();
    }
}
