/*
 * Drives a reconnect help box for the load cell. It watches the state machine's Status and,
 * whenever the status is ConnectionError, classifies the failure into an AssumedProblem. It shows
 * the step list for that problem's current attempt, taken from InterventionSteps, or support
 * contact text once the attempts run out. Attempt counters grow on each classification and reset
 * when the load cell connects. NextAction starts a new connection attempt, which then feeds back
 * through the Status change handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Services.ForceCell.LoadCell;

namespace Galroza.Services.ForceCell.Intervention
{
    /// <summary>
    /// Exposes Title and InstructionSteps with change notification for a bound view, with a fixed
    /// RECONNECT action.
    /// </summary>
    public class SingleSourceInterventionWizard : IInterventionWizard, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private ObservableCollection<string> _instructionSteps;
        private string _title;

        public bool NextActionVisible { get; } = true;
        public string NextActionTitle { get; } = "RECONNECT";

        private LoadCellStateMachine LoadCellState { get; }
        private DataSourceState DataSourceState { get; }

        //encapsulates the # of times we've attempted a solution
        private Dictionary<AssumedProblem, int> AttemptedSolutions { get; }

        //encapsulates the total # of times we've had each problem: 
        private Dictionary<AssumedProblem, int> ProblemCounts { get; }
        
        /// <summary>
        /// Steps is loaded from steps.json before the handler is subscribed. ShowIfNeeded then runs
        /// at once, so a state that is already in error shows instructions immediately.
        /// </summary>
        public SingleSourceInterventionWizard(
            LoadCellStateMachine loadCellState,
            DataSourceState dataSourceState)
        {
            LoadCellState = loadCellState;
            DataSourceState = dataSourceState;

            AttemptedSolutions = new Dictionary<AssumedProblem, int>();
            ProblemCounts = new Dictionary<AssumedProblem, int>();
            Steps = new InterventionSteps();


            LoadCellState.PropertyChanged += LoadCellStateOnPropertyChanged;
            ShowIfNeeded();
        }

        private void LoadCellStateOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Status changes matter here. Instructions are chosen before the reset, so a
            // fresh error uses the existing counters, and a later connected status clears them.
            if (e.PropertyName == "Status")
            {
                ShowIfNeeded();
                ResetInstructionsIfNeeded();
            }
        }

        private void ShowIfNeeded()
        {
            // Anything other than ConnectionError leaves the current title and steps untouched.
            if (!BoxIsNeeded(LoadCellState.Status))
            {
                return;
            }

            // A missing source takes priority over every other classification.
            if (LoadCellState.HasNoSources(DataSourceState))
            {
                IncrementSolutionCounter(AssumedProblem.EarlierHardwareNoSourceFound);
                ShowInstructions(AssumedProblem.EarlierHardwareNoSourceFound);
                return;
            }

            //The Com Port that had been remembered no longer exists in the list of available serial ports.
            //trying reset won't hurt even if they've tried it before.
            if (LoadCellState.RememberedSourceDoesNotExist(false))
            {
                // For a serial source with other sources available, the remembered source is reset
                // with true and no instructions are shown. The wizard then reacts to whatever
                // Status the state machine reaches next.
                if (LoadCellState.RememberedSourceDoesNotExist(false) &&
                    DataSourceState.OtherSourcesToTry(LoadCellState.RememberedSource) && !IsBluetooth(LoadCellState.RememberedSource))
                {
                    IncrementSolutionCounter(AssumedProblem.ComPortsChanged);
                    LoadCellState.ResetRememberedSource(true);
                    return;
                }

            }

            // The serial-port checks run in a fixed order: missing port, unreadable port, then
            // electrical interference. The first one that matches wins.
            if (!IsBluetooth(LoadCellState.RememberedSource))
            {
                if (LoadCellState.DidNotExist(false))
                {
                    //COM port doesn't exist.  Solution is to use the discover button
                    IncrementSolutionCounter(AssumedProblem.LaurelOnlyNoComPort);
                    ShowInstructions(AssumedProblem.LaurelOnlyNoComPort);
                    return;
                }

                if (LoadCellState.CouldNotRead())
                {
                    IncrementSolutionCounter(AssumedProblem.LaurelOnlyUnableToRead);
                    ShowInstructions(AssumedProblem.LaurelOnlyUnableToRead);
                    return;
                }

                //electrical interference = load cell issue
                if (LoadCellState.WasElectricalInterference(false))
                {
                    IncrementSolutionCounter(AssumedProblem.LoadCellElectricalInterference);
                    ShowInstructions(AssumedProblem.LoadCellElectricalInterference);
                    return;
                }
            }

            //bluetooth stuff
            if (IsBluetooth(LoadCellState.RememberedSource))
            {
                if (LoadCellState.RememberedSourceDoesNotExist(false))
                {
                    IncrementSolutionCounter(AssumedProblem.RememberedBluetoothDoesNotExist);
                    ShowInstructions(AssumedProblem.RememberedBluetoothDoesNotExist);
                    return;
                }
                if (LoadCellState.WasSocketFailure())
                {
                    IncrementSolutionCounter(AssumedProblem.BluetoothOpening);
                    ShowInstructions(AssumedProblem.BluetoothOpening);
                    return;
                }
            }

            // Fallback for every error not matched above; it goes straight to contact info with
            // the failure list.
            IncrementSolutionCounter(AssumedProblem.UncategorizedProblem);
            ShowContactInfo(AssumedProblem.UncategorizedProblem);
        }

        private static bool IsBluetooth(string rememberedSource)
        {
            // A case-sensitive substring test; a null or empty source is never treated as
            // Bluetooth.
            return !string.IsNullOrEmpty(rememberedSource) && rememberedSource.Contains("Bluetooth");
        }

        private void ShowInstructions(AssumedProblem assumedProblem)
        {
            // AttemptedSolutions must already hold this key, which is why every caller runs
            // IncrementSolutionCounter first. The stored count is 1-based, matching the attempt
            // parameter of StepsFor.
            var (show, steps, totalTries) = Steps.StepsFor(assumedProblem, AttemptedSolutions[assumedProblem]);

            if (!show)
            {
                // Once the count passes the number of configured step lists for the problem,
                // contact info replaces the steps.
                ShowContactInfo(assumedProblem);
                return;
            }

            // For example, a second attempt at a problem with three configured step lists gives
            // "Reconnect Attempt (2 of 3)".
            Title = $"Reconnect Attempt ({AttemptedSolutions[assumedProblem]} of {totalTries})";
            InstructionSteps = new ObservableCollection<string>(steps);
            
        }

        private void ShowContactInfo(AssumedProblem assumedProblem)
        {
            Title = $"Contact GALROZA Support";

            if (assumedProblem == AssumedProblem.UncategorizedProblem)
            {
                // Only the uncategorised case includes the failure list from ListFailures, so a
                // screenshot carries the details.
                var debugInfo = LoadCellState.ListFailures("Force", false);
                InstructionSteps = new ObservableCollection<string>
                {
                    $"Please e-mail helpdesk@support.example and we will walk you through reconnecting to your GALROZA machine.  Please send us a screenshot of this.\n\n{debugInfo}"
                };
                return;
            }

            // The enum value's name is placed in the text so that support can tell which problem
            // was detected.
            InstructionSteps = new ObservableCollection<string>
            {
                $"Please e-mail helpdesk@support.example and we will walk you through reconnecting to your GALROZA machine.  Please mention that you're experiencing the '{assumedProblem}' issue or just send us a screenshot of this."
            };
        }

        /// <summary>
        /// Adds one to both counters, starting each problem at 1 on its first occurrence.
        /// </summary>
        private void IncrementSolutionCounter(AssumedProblem assumedProblem)
        {
            if (!AttemptedSolutions.ContainsKey(assumedProblem))
            {
                AttemptedSolutions[assumedProblem] = 1;
            }
            else
            {
                AttemptedSolutions[assumedProblem] = AttemptedSolutions[assumedProblem] + 1;
            }

            if (!ProblemCounts.ContainsKey(assumedProblem))
            {
                ProblemCounts[assumedProblem] = 1;
            }
            else
            {
                ProblemCounts[assumedProblem] = ProblemCounts[assumedProblem] + 1;
            }
        }

        private InterventionSteps Steps { get; }

        public string Title
        {
            get => _title;
            // Each set raises PropertyChanged with the property name filled in by
            // CallerMemberName.
            set
            {
                _title = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<string> InstructionSteps
        {
            get => _instructionSteps;
            // Callers replace the whole collection instead of changing it, so the view is notified
            // through this setter.
            set
            {
                _instructionSteps = value;
                OnPropertyChanged();
            }
        }

        private static bool BoxIsNeeded(ConnectivityStatus loadCellStatus)
        {
            return loadCellStatus == ConnectivityStatus.ConnectionError;
        }

        private void ResetInstructionsIfNeeded()
        {
            // Only attempt counts are cleared on connection, so the next error starts again at
            // attempt 1; ProblemCounts keeps its totals.
            if (LoadCellState.IsConnected())
            {
                AttemptedSolutions.Clear();
            }
        }

        public void NextAction()
        {
            // Starts reconnecting with false; the Status changes that follow drive the handler
            // above.
            LoadCellState.BeginConnecting(false);
        }
        
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
