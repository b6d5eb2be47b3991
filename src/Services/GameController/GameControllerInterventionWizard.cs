/*
 * Builds the intervention screen for controller problems from the controller's flags. It
 * recomputes the title and instruction steps whenever the controller raises PropertyChanged. A
 * restart-needed state takes priority over a required but unplugged controller. Only the restart
 * case shows a next action, and that action reboots the computer through shutdown.exe. Title and
 * InstructionSteps raise PropertyChanged; NextActionTitle and NextActionVisible do not.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using Galroza.Services.ForceCell.Intervention;

namespace Galroza.Services.GameController
{
    public class GameControllerInterventionWizard : IInterventionWizard, INotifyPropertyChanged
    {
        private string _title;
        private ObservableCollection<string> _instructionSteps;
        private readonly InterventionSteps _steps;

        private IControllerWrapperEvents Controller { get; }

        public string NextActionTitle { get; private set; } = string.Empty;

        public GameControllerInterventionWizard(IControllerWrapperEvents controller)
        {
            Controller = controller;
            Controller.PropertyChanged += ControllerOnPropertyChanged;
            _steps = new InterventionSteps();
        }

        /// <summary>
        /// When neither case applies, for example after the remote is plugged back in, the previous
        /// Title, steps and NextActionVisible are left as they were.
        /// </summary>
        private void ControllerOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Controller.NeedsComputerRestart)
            {
                Title = "Computer Restart Required";
                // Only Item2 of the returned tuple, the instruction strings, is used.
                var result = _steps.StepsFor(AssumedProblem.ControllerNeedsRestart, 1);
                InstructionSteps = new ObservableCollection<string>(result.Item2);

                NextActionTitle = "Restart Computer";
                NextActionVisible = true;
            }
            
            else if (Controller.IsNeeded && !Controller.IsPluggedIn)
            {
                Title = "Connect GALROZA Remote";
                var result = _steps.StepsFor(AssumedProblem.ControllerNotConnected, 1);
                InstructionSteps = new ObservableCollection<string>(result.Item2);

                NextActionVisible = false;

            }


        }

        public ObservableCollection<string> InstructionSteps
        {
            get => _instructionSteps;
            set
            {
                // Equals on ObservableCollection compares references, so each newly built
                // collection from ControllerOnPropertyChanged always raises the notification.
                if (Equals(_instructionSteps, value))
                {
                    return;
                }

                _instructionSteps = value;
                OnPropertyChanged(nameof(InstructionSteps));
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public void NextAction()
        {
            // /g restarts the machine and then relaunches registered applications, /t 0 removes
            // the delay, /d records a planned shutdown reason, and /c attaches the comment text.
            var psi = new ProcessStartInfo("shutdown.exe", "/g /t 0 /d p:1:1 /c \"GALROZA Remote Driver Weirdness\"")
            {
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process.Start(psi);
        }

        public bool NextActionVisible { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
