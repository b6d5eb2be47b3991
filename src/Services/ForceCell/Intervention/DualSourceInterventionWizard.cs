/*
 * Picks a recovery prompt when the load cell and motor controller connections fail, and keeps it
 * current as either device's Status changes. Status notifications from both state machines run
 * ShowIfNeeded. It classifies the failure with the IntervenableExtensions predicates, counts how
 * often each assumed problem was chosen, and sets Title, InstructionSteps and NextActionVisible
 * for a bound view. Step text comes from InterventionSteps, indexed by that count, so repeated
 * failures of one kind move through the available solutions. NextAction restarts connecting for
 * each device in ConnectionError, and the counts are cleared once both devices report connected.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Services.ForceCell.HardwareTypes;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.Scx11;

namespace Galroza.Services.ForceCell.Intervention
{
    public class DualSourceInterventionWizard : IInterventionWizard, INotifyPropertyChanged
    {
        private string _title;
        private ObservableCollection<string> _instructionSteps;

        private LoadCellStateMachine LoadCellState { get; }
        private MotorControllerStateMachine MotorControllerState { get; }
        private DataSourceState DataSourceState { get; }

        /// <summary>
        /// Times each assumed problem has been chosen since both devices were last connected.
        /// ShowInstructions passes it to InterventionSteps as the attempt number.
        /// </summary>
        private Dictionary<AssumedProblem, int> AttemptedSolutions { get; }
        /// <summary>
        /// Running count per problem, incremented alongside AttemptedSolutions but not cleared when
        /// the devices reconnect.
        /// </summary>
        private Dictionary<AssumedProblem, int> ProblemCounts { get; }
        private InterventionSteps Steps { get; }

        public ObservableCollection<string> InstructionSteps
        {
            get { return _instructionSteps; }
            set
            {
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
        /// Starts true so the reconnect action is offered before any prompt has set it.
        /// </summary>
        private bool _nextActionVisible = true;
        public string NextActionTitle { get; } = "RECONNECT";

        public DualSourceInterventionWizard(LoadCellStateMachine loadCellState, MotorControllerStateMachine motorControllerState, DataSourceState dataSourceState)
        {
            LoadCellState = loadCellState;
            MotorControllerState = motorControllerState;
            DataSourceState = dataSourceState;

            LoadCellState.PropertyChanged += LoadCellStateOnPropertyChanged;
            MotorControllerState.PropertyChanged += MotorControllerStateOnPropertyChanged;

            AttemptedSolutions = new Dictionary<AssumedProblem, int>();
            ProblemCounts = new Dictionary<AssumedProblem, int>();
            Steps = new InterventionSteps();
            // The dictionaries and Steps must already exist here, since ShowIfNeeded reads them. A
            // prompt appears at once if the devices are already in a failing state.
            ShowIfNeeded();
        }

        /// <summary>
        /// Only Status changes are acted on; other motor controller properties are ignored.
        /// </summary>
        private void MotorControllerStateOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MotorControllerState.Status))
            {
                ShowIfNeeded();
                ResetInstructionsIfNeeded();
            }
        }

        /// <summary>
        /// Once both devices are connected (ConnectedButWarning counts), the attempt counts start
        /// over, so the next failure of any kind is shown as attempt 1.
        /// </summary>
        private void ResetInstructionsIfNeeded()
        {
            if (BothItemsConnected())
            {
                AttemptedSolutions.Clear();
            }
        }

        /// <summary>
        /// Checks run in a fixed priority order and only the first match acts, each branch
        /// returning. Reordering them changes which problem is reported when several hold at once;
        /// for example, a raised alarm is reported only when none of the port, power and
        /// interference checks above it match.
        /// </summary>
        private void ShowIfNeeded()
        {
            if (BoxIsNeeded(LoadCellState.Status, MotorControllerState.Status))
            {
                // A vanished remembered port is handled first. If the data source has other ports
                // to try, the remembered source is reset and the method returns without changing
                // the displayed prompt. The motor controller is checked before the load cell, so
                // at most one is reset per call.
                if (MotorControllerState.RememberedSourceDoesNotExist(MotorControllerState.IsRs232) || LoadCellState.RememberedSourceDoesNotExist(false))
                {
                    if (MotorControllerState.RememberedSourceDoesNotExist(MotorControllerState.IsRs232) && DataSourceState.OtherSourcesToTry(MotorControllerState.RememberedSource))
                    {
                        IncrementSolutionCounter(AssumedProblem.ComPortsChanged);
                        MotorControllerState.ResetRememberedSource(true);
                        return;
                    }

                    if (LoadCellState.RememberedSourceDoesNotExist(false) && DataSourceState.OtherSourcesToTry(LoadCellState.RememberedSource))
                    {
                        IncrementSolutionCounter(AssumedProblem.ComPortsChanged);
                        LoadCellState.ResetRememberedSource(true);
                        return;
                    }
                }

                // An RS232 controller passes IsRs232 (true) as includeTimeouts, so a
                // TimeoutException can be its main failure. A timeout with an unreadable load cell
                // is taken as no power; a timeout with a connected load cell points at the motor
                // controller alone.
                if (MotorControllerState.IsRs232)
                {
                    if (MotorControllerState.DidNotExist(MotorControllerState.IsRs232) && LoadCellState.IsConnected())
                    {
                        IncrementSolutionCounter(AssumedProblem.Rs232MotorControllerNoComPort);
                        ShowInstructions(AssumedProblem.Rs232MotorControllerNoComPort);
                        return;
                    }
                    if (MotorControllerState.TimedOut() && LoadCellState.CouldNotRead())
                    {
                        // machine is not on
                        IncrementSolutionCounter(AssumedProblem.MachineHasNoPower);
                        ShowInstructions(AssumedProblem.MachineHasNoPower);
                        return;
                    }
                    if (MotorControllerState.TimedOut() && LoadCellState.IsConnected())
                    {
                        IncrementSolutionCounter(AssumedProblem.Rs232MotorControllerUnableToRead);
                        ShowInstructions(AssumedProblem.Rs232MotorControllerUnableToRead);
                        return;
                    }
                }
                else
                {
                    // Without RS232, a missing motor port with a connected load cell is a
                    // motor-only problem, while a missing motor port with an unreadable load cell
                    // is taken as no power.
                    if (MotorControllerState.DidNotExist(MotorControllerState.IsRs232) && LoadCellState.IsConnected())
                    {
                        IncrementSolutionCounter(AssumedProblem.MotorControllerNoComPort);
                        ShowInstructions(AssumedProblem.MotorControllerNoComPort);
                        return;
                    }
                    if (MotorControllerState.DidNotExist(MotorControllerState.IsRs232) && LoadCellState.CouldNotRead())
                    {
                        // machine is not on
                        IncrementSolutionCounter(AssumedProblem.MachineHasNoPower);
                        ShowInstructions(AssumedProblem.MachineHasNoPower);
                        return;
                    }
                }

                // Timeouts are excluded, so this matches only when both devices' first non-timeout
                // failure is a missing data source.
                if (MotorControllerState.DidNotExist(false) && (LoadCellState.DidNotExist(false)))
                {
                    IncrementSolutionCounter(AssumedProblem.NoComPortsAtAll);
                    ShowInstructions(AssumedProblem.NoComPortsAtAll);
                    return;
                }

                if (MotorControllerState.WasElectricalInterference(false))
                {
                    IncrementSolutionCounter(AssumedProblem.MotorControllerElectricalInterference);
                    ShowInstructions(AssumedProblem.MotorControllerElectricalInterference);
                    return;
                }

                // The alarm and home-finding prompts hide the reconnect action and leave the
                // attempt counters untouched.
                if (MotorControllerState.IsAlarmRaised)
                {
                    // alarm raised
                    ShowAlarmInstructions();
                    return;
                }

                if (MotorControllerState.CurrentProblem == MotorProblem.HomeFindingError)
                {
                    ShowHomeFindingError();
                    return;
                }

                // The load cell checks require a connected motor controller so the failure can be
                // pinned on the load cell alone.
                if (MotorControllerState.IsConnected() && LoadCellState.DidNotExist(false))
                {
                    IncrementSolutionCounter(AssumedProblem.LoadCellNoComPort);
                    ShowInstructions(AssumedProblem.LoadCellNoComPort);
                    return;
                }

                if (MotorControllerState.IsConnected() && LoadCellState.CouldNotRead())
                {
                    IncrementSolutionCounter(AssumedProblem.LoadCellUnableToRead);
                    ShowInstructions(AssumedProblem.LoadCellUnableToRead);
                    return;
                }

                // This needs the load cell itself to be in ConnectionError, because
                // WasElectricalInterference only matches in that state.
                if (LoadCellState.WasElectricalInterference(false))
                {
                    IncrementSolutionCounter(AssumedProblem.LoadCellElectricalInterference);
                    ShowInstructions(AssumedProblem.LoadCellElectricalInterference);
                    return;
                }


                // Fallback when no pattern matches; the counter still increments, though the
                // contact message does not use it.
                IncrementSolutionCounter(AssumedProblem.UncategorizedProblem);
                ShowContactInfo(AssumedProblem.UncategorizedProblem);
            }
        }

        /// <summary>
        /// Reconnecting is not offered for a position calibration error, so NextAction is hidden
        /// and only contact text is shown.
        /// </summary>
        private void ShowHomeFindingError()
        {
            Title = "Contact GALROZA Support";
            InstructionSteps = new ObservableCollection<string>
            {
                $"Please e-mail support@vendor.example and we will walk you through reconnecting to your GALROZA machine.\n\nPlease mention that there was a Position Calibration Error or just send us a screenshot of this."
            };
            NextActionVisible = false;
        }

        /// <summary>
        /// The message includes MotorControllerState.AlarmReason, and the reconnect action is
        /// hidden.
        /// </summary>
        private void ShowAlarmInstructions()
        {
            Title = "Contact GALROZA Support";
            InstructionSteps = new ObservableCollection<string>
            {
                $"Please e-mail support@vendor.example and we will walk you through reconnecting to your GALROZA machine.\n\nPlease mention that there's an alarm raised on your motor or just send us a screenshot of this.\n\nReason for Alarm: {MotorControllerState.AlarmReason}"
            };
            NextActionVisible = false;
        }

        /// <summary>
        /// Must follow IncrementSolutionCounter for the same problem, since the AttemptedSolutions
        /// indexer throws KeyNotFoundException for a problem never counted.
        /// </summary>
        private void ShowInstructions(AssumedProblem assumedProblem)
        {
            // StepsFor gets the 1-based attempt number; when it reports no steps for that number,
            // the contact message is shown instead.
            var (hasSteps, steps, totalAvailableSolutions) = Steps.StepsFor(assumedProblem, AttemptedSolutions[assumedProblem]);

            if (!hasSteps)
            {
                ShowContactInfo(assumedProblem);
                return;
            }


            // With 2 attempts recorded and 3 solutions available, the title reads "Reconnect
            // Attempt (2 of 3)". A new collection replaces the old one, so the setter raises the
            // InstructionSteps change.
            Title = $"Reconnect Attempt ({AttemptedSolutions[assumedProblem]} of {totalAvailableSolutions})";            InstructionSteps = new ObservableCollection<string>(steps);
            NextActionVisible = true;
        }

        /// <summary>
        /// Used when a known problem has no steps for the current attempt and for the uncategorized
        /// fallback. NextActionVisible is set true so a retry is still possible.
        /// </summary>
        private void ShowContactInfo(AssumedProblem assumedProblem)
        {
            Title = "Contact GALROZA Support";
            if (assumedProblem == AssumedProblem.UncategorizedProblem)
            {
                // Load cell failures are listed without timeouts, while motor controller failures
                // include them when it is RS232, matching how the checks above treat each device.
                var force = LoadCellState.ListFailures("Force", false);
                var motor = MotorControllerState.ListFailures("Motor", MotorControllerState.IsRs232);

                InstructionSteps = new ObservableCollection<string>
                {
                    $"Please e-mail support@vendor.example and we will walk you through reconnecting to your GALROZA machine.  Please send us a screenshot of this.\n\n{force}\n\n{motor}"
                };
            }
            else
                InstructionSteps = new ObservableCollection<string>
                {
                    $"Please e-mail support@vendor.example and we will walk you through reconnecting to your GALROZA machine.  Please mention that you're experiencing the '{assumedProblem}' issue or just send us a screenshot of this."
                };
            NextActionVisible = true;
        }

        /// <summary>
        /// Adds one to both counters and starts a new key at 1, so the first time a problem is
        /// chosen, ShowInstructions asks for attempt 1.
        /// </summary>
        private void IncrementSolutionCounter(AssumedProblem assumedProblem)
        {
            if (!AttemptedSolutions.ContainsKey(assumedProblem))
                AttemptedSolutions[assumedProblem] = 1;
            else AttemptedSolutions[assumedProblem] = AttemptedSolutions[assumedProblem] + 1;

            if (!ProblemCounts.ContainsKey(assumedProblem))
                ProblemCounts[assumedProblem] = 1;
            else ProblemCounts[assumedProblem] = ProblemCounts[assumedProblem] + 1;
        }

        /// <summary>
        /// True only when neither device is NotConnected and at least one is in ConnectionError.
        /// (ConnectionError, Connected) gives true; (Connected, Connected) and (NotConnected,
        /// ConnectionError) give false.
        /// </summary>
        private static bool BoxIsNeeded(ConnectivityStatus loadCellStatus, ConnectivityStatus motorControllerStatus)
        {
            return (loadCellStatus != ConnectivityStatus.NotConnected) && (motorControllerStatus != ConnectivityStatus.NotConnected) &&
                   ((loadCellStatus == ConnectivityStatus.ConnectionError) || (motorControllerStatus == ConnectivityStatus.ConnectionError));
        }
        
        private bool BothItemsConnected()
        {
            return LoadCellState.IsConnected() && MotorControllerState.IsConnected();
        }


        /// <summary>
        /// Restarts connecting only for devices in ConnectionError, the motor controller first when
        /// both are. Any Status change this causes re-enters ShowIfNeeded through the handlers.
        /// </summary>
        public void NextAction()
        {
            if (MotorControllerState.Status == ConnectivityStatus.ConnectionError)
            {
                MotorControllerState.BeginConnecting(false);
            }

            if (LoadCellState.Status == ConnectivityStatus.ConnectionError)
            {
                LoadCellState.BeginConnecting(false);
            }
        }

        /// <summary>
        /// Set only inside the wizard; it tells the view whether NextAction is offered.
        /// </summary>
        public bool NextActionVisible

        {
            get { return _nextActionVisible; }
            private set
            {
                _nextActionVisible = value;
                OnPropertyChanged(nameof(NextActionVisible));
            }
        }

        

        /// <summary>
        /// Mirrors the motor controller handler: it re-evaluates the prompt, then clears the
        /// attempt counts if both devices are now connected.
        /// </summary>
        private void LoadCellStateOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LoadCellState.Status))
            {
                ShowIfNeeded();
                ResetInstructionsIfNeeded();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
