/*
 * Carries one read-only flag telling handlers whether calibration is ready.
 */
using System;

namespace Galroza.Screens.ExerciseScreen.Calibration
{
    public class CalibrationReadyEventArgs : EventArgs
    {
        public bool IsReady { get; }

        public CalibrationReadyEventArgs(bool ready)
        {
            IsReady = ready;
        }
    }
}
