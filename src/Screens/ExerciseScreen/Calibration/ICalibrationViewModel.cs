/*
 * Contract for a calibration view model: its calibrator, whether it is ready to calibrate, and the
 * command that starts calibration.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace Galroza.Screens.ExerciseScreen.Calibration {
    public interface ICalibrationViewModel : IDisposable, INotifyPropertyChanged {
        ICalibrator Calibrator { get; }
        bool ReadyToCalibrate { get; }
        ICommand CalibrateCommand { get; }
    }
}
