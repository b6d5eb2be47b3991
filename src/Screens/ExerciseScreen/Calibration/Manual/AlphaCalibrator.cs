/*
 * Tracks a four-step manual calibration checklist for an Alpha machine by watching the force
 * cell's property changes. Each change is tested against the current step's condition; when it
 * holds, that step is marked Done and the next one Next. After every change, ReadyToCalibrate
 * reports whether all four steps are complete. Dispose detaches from the force cell.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Galroza.Services.ForceCell.Statistics;

namespace Galroza.Screens.ExerciseScreen.Calibration.Manual
{
    public class AlphaCalibrator : INotifyPropertyChanged, IDisposable, ICalibrator
    {
        public AlphaCalibrator(IExerciseMetrics forceCell)
        {
            Header = "Remove all hands and feet from the machine";
            ForceCell = forceCell;
            SetupSteps();
            ForceCell.PropertyChanged += HandlePositionChanged;
        }

        /// <summary>
        /// Only a change to the property the current step watches can advance it, and by at most
        /// one step per event. ReadyToCalibrate is raised on every force-cell change, with IsReady
        /// true only once CurrentStep reaches 4.
        /// </summary>
        private void HandlePositionChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == CurrentStepPropertyName() && CurrentStepDone())
            {
                MoveToNextStep();
            }

            ReadyToCalibrate?.Invoke(this, new CalibrationReadyEventArgs(CurrentStep == 4));
        }

        /// <summary>
        /// Step 0 waits on Speed, and every later step waits on EncoderPosition.
        /// </summary>
        private string CurrentStepPropertyName() => CurrentStep == 0 ? nameof(IExerciseMetrics.Speed) : nameof(IExerciseMetrics.EncoderPosition);

        /// <summary>
        /// The guards keep the index in range. At step 3 the last step is marked Done and
        /// CurrentStep becomes 4, after which neither branch does anything.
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

        /// <summary>
        /// Step 1 needs the position within 0.05 of zero, step 2 strictly above 15, and step 3
        /// strictly below 10. Example: at step 2 a reading of 15.2 advances to step 3, which then
        /// waits for a reading under 10. Past the last step this returns true.
        /// </summary>
        private bool CurrentStepDone()
        {
            switch (CurrentStep)
            {
                case 0: // Speed
                    return ForceCell.Speed == 100;
                case 1: // Press both buttons to go home
                    return Math.Abs(ForceCell.EncoderPosition) < .05;
                case 2: // Move to 15" machine
                    return ForceCell.EncoderPosition > 15;
                case 3: // Move from 15 to 10"
                    return ForceCell.EncoderPosition < 10;

            }
            return true;
        }

        private void SetupSteps()
        {
            CurrentStep = 0; // Starting step
            _firstStep = new CalibrationStep {IconType = IconType.None, Text = "Set remote speed to (100%)"};
            _goHomeStep = new CalibrationStep
            {
                IconType = IconType.None,
                Text = "Press both + and - remote buttons at the same time"
            };
            _moveOutStep = new CalibrationStep {IconType = IconType.None, Text = "Move the Alpha to Position 15\""};
            _moveBackInStep = new CalibrationStep {IconType = IconType.None, Text = "Move the Alpha to Position 10\""};

            Steps = new ObservableCollection<CalibrationStep>
            {
                _firstStep,
                _goHomeStep,
                _moveOutStep,
                _moveBackInStep
            };
        }

        private int CurrentStep { get; set; }

        private string _header;
        private CalibrationStep _firstStep;
        private CalibrationStep _moveOutStep;
        private CalibrationStep _moveBackInStep;
        private CalibrationStep _goHomeStep;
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
            ForceCell.PropertyChanged -= HandlePositionChanged;
        }
    }
}
