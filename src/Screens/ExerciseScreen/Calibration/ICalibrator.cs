/*
 * Contract for a calibrator that exposes a header and an observable list of steps and raises
 * ReadyToCalibrate; IconType has three values: None, Next and Done.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Galroza.Screens.ExerciseScreen.Calibration {
    public interface ICalibrator : INotifyPropertyChanged, IDisposable {
        event EventHandler<CalibrationReadyEventArgs> ReadyToCalibrate;
        string Header { get; }
        ObservableCollection<CalibrationStep> Steps { get; }
    }

    public enum IconType {
        None,
        Next,
        Done
    }
}
