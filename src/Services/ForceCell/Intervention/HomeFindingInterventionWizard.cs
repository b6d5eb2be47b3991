/*
 * Guides the user through position calibration of the motor controller. The constructor, and every
 * change of IsHomeFound to false, put up the calibration-required prompt, whose text comes from
 * InterventionSteps for HomeFindingRequired at attempt 1. NextAction swaps in an in-progress
 * warning, hides the action and calls FindHome on the state machine.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Galroza.Services.ForceCell.MotorController;

namespace Galroza.Services.ForceCell.Intervention
{
    public class HomeFindingInterventionWizard : IInterventionWizard, INotifyPropertyChanged
    {
        private string _title;
        private ObservableCollection<string> _instructionSteps;
        private bool _nextActionVisible;

        private MotorControllerStateMachine StateMachine { get; }
        public string NextActionTitle { get; } = "CALIBRATE POSITION";

        public HomeFindingInterventionWizard(MotorControllerStateMachine stateMachine)
        {
            StateMachine = stateMachine;

            StateMachine.PropertyChanged += StateMachineOnPropertyChanged;

            MarkAsCalibrationNeeded();
        }

        /// <summary>
        /// Each call creates a new collection, so the InstructionSteps setter always sees a new
        /// instance and raises its notification. Only the steps are taken from the returned tuple.
        /// </summary>
        private void MarkAsCalibrationNeeded()
        {
            var steps = new InterventionSteps();
            NextActionVisible = true;
            Title = "Position Calibration Required";
            var (_, homeFindingSolution, _) = steps.StepsFor(AssumedProblem.HomeFindingRequired, 1);
            InstructionSteps = new ObservableCollection<string>( homeFindingSolution);
        }

        /// <summary>
        /// Only a change of IsHomeFound to false resets the prompt; a successful home find leaves
        /// the in-progress text in place.
        /// </summary>
        private void StateMachineOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(StateMachine.IsHomeFound):
                    if (StateMachine.IsHomeFound == false)
                    {
                        MarkAsCalibrationNeeded();
                    }
                    break;
            }
        }

        public ObservableCollection<string> InstructionSteps
        {
            get { return _instructionSteps; }
            set
            {
                // Assigning the same collection instance raises no notification.
                if (Equals(_instructionSteps, value)) return;
                _instructionSteps = value;
                OnPropertyChanged(nameof(InstructionSteps));
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        /// <summary>
        /// The existing collection is cleared and refilled rather than replaced, so views see
        /// collection changes, not an InstructionSteps change. The prompt is updated before
        /// FindHome, so an IsHomeFound false notification during or after that call restores the
        /// calibration prompt.
        /// </summary>
        public void NextAction()
        {
            Title = "Position Calibration in Progress";
            InstructionSteps.Clear();
            InstructionSteps.Add("**Remove hands and feet from the machine.**");
            NextActionVisible = false;
            StateMachine.FindHome();
        }

        public bool NextActionVisible

        {
            get { return _nextActionVisible; }
            private set
            {
                _nextActionVisible = value;
                OnPropertyChanged(nameof(NextActionVisible));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
