/*
 * Tracks a two-step manual calibration checklist for an Omni machine: set the remote speed to 100,
 * then move past MoveToPosition. Each force-cell change that matches the current step's watched
 * property and condition advances one step. Every change raises ReadyToCalibrate, which reports
 * ready once CurrentStep reaches 2. Dispose detaches from the force cell.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Galroza.Services.ForceCell.Statistics;

namespace Galroza.Screens.ExerciseScreen.Calibration.Manual
{
    internal class OmniCalibrator : INotifyPropertyChanged, IDisposable, ICalibrator
    {
        private const double MoveToPosition = 35;

        public OmniCalibrator(IExerciseMetrics forceCell)
        {
            Header = "DO NOT Touch Handles";
            ForceCell = forceCell;
            SetupSteps();
            ForceCell.PropertyChanged += ForceCellOnPropertyChanged;
        }

        private void SetupSteps()
        {
            // The speed step starts as Next because it is the active step from the beginning.
            _increaseSpeedStep = new CalibrationStep {IconType = IconType.Next, Text = "Set remote speed to (100%)"};
            _moveTo36Step = new CalibrationStep {IconType = IconType.None, Text = "Move the Omni to Position 35\""};

            Steps = new ObservableCollection<CalibrationStep>
            {
                _increaseSpeedStep,
                _moveTo36Step
            };
        }

        private void ForceCellOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == CurrentStepPropertyName() && CurrentStepDone())
            {
                MoveToNextStep();
            }
            // Raised on every force-cell change, not only the ones that advance a step, so
            // listeners get the current readiness each time.
            ReadyToCalibrate?.Invoke(this, new CalibrationReadyEventArgs(CurrentStep == 2));
        }

        /// <summary>
        /// Marks the finished step Done and the following one Next. Once CurrentStep reaches
        /// Steps.Count (2), both guards skip, so further calls change nothing.
        /// </summary>
        private void MoveToNextStep()
        {
            var oldStep = CurrentStep;
            if (oldStep < Steps.Count)
            {
                Steps[oldStep].IconType = IconType.Done;
                CurrentStep++;
            }

            if (CurrentStep < Steps.Count)
            {
                Steps[CurrentStep].IconType = IconType.Next;
            }
        }

        private int CurrentStep { get; set; }

        private string CurrentStepPropertyName() => CurrentStep == 0 ? nameof(IExerciseMetrics.Speed) : nameof(IExerciseMetrics.EncoderPosition);

        private bool CurrentStepDone()
        {
            switch (CurrentStep)
            {
                case 0: // Speed
                    return ForceCell.Speed == 100;
                case 1: // Move to 35" machine
                    // Strictly greater: a reading of exactly 35 does not finish the step, but 35.1
                    // does.
                    return ForceCell.EncoderPosition > MoveToPosition;
            }
            return true;
        }

        private string _header;
        private CalibrationStep _moveTo36Step;
        private CalibrationStep _increaseSpeedStep;
        private IExerciseMetrics ForceCell { get; }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<CalibrationReadyEventArgs> ReadyToCalibrate;

        public ObservableCollection<CalibrationStep> Steps { get; private set; }
        public string Header
        {
            get => _header;
            private set
            {
                _header = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Header)));
            }
        }

        public void Dispose()
        {
            ForceCell.PropertyChanged -= ForceCellOnPropertyChanged;
        }
    }
}
