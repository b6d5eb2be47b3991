/*
 * Empty calibrator for machine types without a checklist. It has no steps, never raises its events
 * and holds no subscriptions, so Dispose has nothing to release; readiness is set by the view
 * model instead.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Galroza.Screens.ExerciseScreen.Calibration.Manual
{
    internal class NotRequiredCalibrator : INotifyPropertyChanged, IDisposable, ICalibrator
    {
        public NotRequiredCalibrator()
        {
            Header = "Should Never Come up";
            Steps = new ObservableCollection<CalibrationStep>();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<CalibrationReadyEventArgs> ReadyToCalibrate;
        public string Header { get; }
        public ObservableCollection<CalibrationStep> Steps { get; }
        public void Dispose(){}
    }
}
