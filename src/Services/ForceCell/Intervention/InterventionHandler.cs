/*
 * Turns a recorded hardware connection failure into user guidance. It builds a status line,
 * numbered step text and optional buttons, and passes them to Intervenable.NeedsUserIntervention
 * as a NeedsInterventionException. HandleIntervention picks one of two paths: first-time
 * detection, or diagnosis of a known device. The known-device path dispatches on the hardware
 * piece, then on the attempt status and the type of the failure reason, and falls back to
 * GenericFailure. Port checks read the live serial port list through SerialPort.GetPortNames.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.LoadCell.Connecting;
using Galroza.Util.Exceptions;
using InTheHand.Net.Bluetooth;

namespace Galroza.Services.ForceCell.Intervention
{
    /// <summary>
    /// Generic over the device communication type so that the failures read from Intervenable
    /// arrive as HardwareFindResult&lt;TDeviceCommunication&gt;.
    /// </summary>
    internal class InterventionHandler<TDeviceCommunication> where TDeviceCommunication : IReaderIdentifier
    {
        /// <summary>
        /// Appended as the closing paragraph to most of the step texts built below.
        /// </summary>
        private const string SupportContactFooter = "If you are still having trouble, please e-mail helpdesk@support.example.  The entire GALROZA support team will be alerted.  This is the fastest way for GALROZA to provide support.";
        /// <summary>
        /// Ends with two newlines so the next numbered step starts after a blank line; callers add
        /// the step number in front.
        /// </summary>
        private const string CheckPowerLine = "Check and make sure the GALROZA machine is plugged in and then press 'Try Connecting Again'.\n\n";

        /// <summary>
        /// Used by the first-time path, which appends its own sentence about how many COM ports
        /// should appear.
        /// </summary>
        private const string OpenDeviceManagerCheckUsbConnectionsLine = "Open the device manager (button below).  Tap to expand \"Ports (COM & LPT)\".  " +
                                                                        "Un-plug and re-plug all of the USB cables connected to the computer.";

        private IIntervenable<TDeviceCommunication> Intervenable { get; }

        /// <summary>
        /// Chooses between wording and port counts for a single load cell and for a load cell plus
        /// a motor controller; the constructor sets it to false.
        /// </summary>
        private bool MoCoEnabled { get; }

        public InterventionHandler(IIntervenable<TDeviceCommunication> intervenable)
        {
            Intervenable = intervenable;
            MoCoEnabled = false;
        }

        /// <summary>
        /// FirstTime leads to detection guidance and KnownDevice to diagnosis of the remembered
        /// source; any other value throws ShouldNeverHappenException.
        /// </summary>
        internal Task HandleIntervention(ConnectivityType connectivityType, string rememberedSource)
        {
            switch (connectivityType)
            {
                case ConnectivityType.FirstTime:
                    return DoFirstTimeConnectivity();

                case ConnectivityType.KnownDevice:
                    return DoKnownDevice(rememberedSource);

                default:
                    throw new ShouldNeverHappenException();
            }
        }

        private Task DoKnownDevice(string rememberedSource)
        {
            // Only the first entry in ConnectionFailures is examined. When the list is empty, a
            // generic error that includes the remembered identifier is shown instead.
            var connectionFailure = Intervenable.ConnectionFailures.FirstOrDefault();
            if (connectionFailure != null)
            {
                return HandleRememberedSourceFailure(connectionFailure);
            }

            return Intervenable.NeedsUserIntervention(BuildExceptionForStrangeError("Could not get connection failure details", rememberedSource));
        }

        private Task HandleRememberedSourceFailure(HardwareFindResult<TDeviceCommunication> failure)
        {
            // Load cells and motor controllers get specific diagnosis; any other hardware piece
            // goes straight to the generic message.
            switch (failure.HardwareConnectorSourcePair.HardwarePiece)
            {
                case HardwarePiece.LoadCell:
                    return HandleLoadCellFailure(failure);

                case HardwarePiece.MotorController:
                    return HandleMotorControllerFailure(failure);

                default:
                    return GenericFailure(failure);
            }
        }

        private Task HandleLoadCellFailure(HardwareFindResult<TDeviceCommunication> failure)
        {
            // Only two attempt statuses get specific handling; every other status, and any case
            // below that matches no check, breaks out to GenericFailure.
            switch (failure.Status)
            {
                case ConnectivityAttemptStatus.CouldNotOpen:
                    // Only wired USB sources are diagnosed by COM port; a null DataSource makes
                    // this comparison false through the null-conditional, so the generic message
                    // follows.
                    if (failure.DataSource?.DeviceType == DeviceType.WiredUsb)
                    {
                        var expectedComPort = ParseComPort(failure.DataSource.SourceIdentifier);
                        // The missing-port check runs first, so a port that has vanished is
                        // reported whatever exception type was recorded.
                        if (!ComPortExists(expectedComPort))
                        {
                            return HandleMissingComPort(failure, expectedComPort);
                        }

                        // SerialPort.Open throws UnauthorizedAccessException when another process
                        // holds the port, hence the in-use message.
                        if (failure.FailureReason is UnauthorizedAccessException)
                        {
                            return HandleComPortAlreadyInUse(expectedComPort);
                        }

                        // Matches only an out-of-range argument whose ParamName is exactly
                        // "baudRate".
                        if (failure.FailureReason is ArgumentOutOfRangeException argumentOutOfRange &&
                            argumentOutOfRange.ParamName == "baudRate")
                        {
                            return HandleBaudRateProblem(failure, expectedComPort);
                        }
                    }

                    break;

                case ConnectivityAttemptStatus.InitializationFailed:
                    // Only the NoDataRead initialisation error gets power-cycle guidance; other
                    // initialisation errors get the generic message.
                    if (failure.FailureReason is InitializationException ex &&
                        ex.Type == InitializationErrorType.NoDataRead)
                    {
                        return HandleLoadCellNoDataRead(failure);
                    }

                    break;
            }

            return GenericFailure(failure);
        }

        private Task HandleBaudRateProblem(HardwareFindResult<TDeviceCommunication> failure, string comPort)
        {
            // Advises only a restart followed by the support paragraph, and unlike the other
            // handlers passes false as the final constructor flag.
            var problem = $"Status: Trouble opening {comPort}";
            var steps = "Please restart your computer to fix this particular problem.\n\n" +
                        "If you are still having trouble, please e-mail helpdesk@support.example.  The entire GALROZA support team will be alerted.  This is the fastest way for GALROZA to provide support.";
            var exception = new NeedsInterventionException(steps, failure.FailureReason, problem, false);
            return Intervenable.NeedsUserIntervention(exception);
        }

        private Task HandleLoadCellNoDataRead(HardwareFindResult<TDeviceCommunication> failure)
        {
            // When DataSource or its description is null, the status ends right after "from ".
            var problem = $"Status: Could not read data from {failure.DataSource?.SourceDescription}";
            var stepNum = 1;
            var steps = "";

            // Level3 hardware gets three numbered steps, with stepNum counting 1, 2, 3. The last
            // step has no trailing newlines, so the footer follows it directly. Other formats get
            // the unnumbered power-check paragraph.
            if (failure.HardwareConnectorSourcePair.Format == HardwareFormat.Level3)
            {
                steps += $"{stepNum}. Un-plug your GALROZA machine.  Wait until you hear the transformer click off.\n\n";
                stepNum++;
                steps += $"{stepNum}. Plug your GALROZA machine back in.  Wait until the machine finishes the home finding sequence.\n\n";
                stepNum++;
                steps += $"{stepNum}. Press 'Try Connecting Again'.";
            }
            else
            {
                steps += CheckPowerLine;
            }

            steps += SupportContactFooter;

            var exception = new NeedsInterventionException(steps, failure.FailureReason, problem, true);
            return Intervenable.NeedsUserIntervention(exception);
        }

        private Task HandleMotorControllerFailure(HardwareFindResult<TDeviceCommunication> failure)
        {
            // Unlike the load cell path, there is no device-type check here, only a non-null
            // SourceIdentifier; the checks that follow run in the same order as for the load cell.
            if (failure.Status == ConnectivityAttemptStatus.CouldNotOpen && failure.DataSource?.SourceIdentifier != null)
            {
                var expectedComPort = ParseComPort(failure.DataSource?.SourceIdentifier);
                if (!ComPortExists(expectedComPort))
                {
                    return HandleMissingComPort(failure, expectedComPort);
                }

                if (failure.FailureReason is UnauthorizedAccessException)
                {
                    return HandleComPortAlreadyInUse(expectedComPort);
                }

                if (failure.FailureReason is ArgumentOutOfRangeException argumentOutOfRange && 
                    argumentOutOfRange.ParamName == "baudRate")
                {
                    return HandleBaudRateProblem(failure, expectedComPort);
                }
            }

            return GenericFailure(failure);
        }

        private Task GenericFailure(HardwareFindResult<TDeviceCommunication> failure)
        {
            // For example, a CouldNotOpen load cell failure on a source described as "X" yields
            // "Status: Problem opening a connection to Load Cell on X".
            var problem = "Status: " + PrettyFailureType(failure) + PrettyDeviceName(failure) +
                          " on " + failure.DataSource?.SourceDescription;

            // The reason's type name and message are included for support, each replaced by "Not
            // Specified" when the reason is null.
            var steps = "Please e-mail helpdesk@support.example\n\n" +
                        "Information for GALROZA support:\n\n" +
                        "Error type: " + (failure.FailureReason?.GetType().Name ?? "Not Specified") + "\n" +
                        "Error Message: " + (failure.FailureReason?.Message ?? "Not Specified");
            
            var exception = new NeedsInterventionException(steps, failure.FailureReason, problem, true);
            return Intervenable.NeedsUserIntervention(exception);
        }

        /// <summary>
        /// Maps the attempt status to a prefix ending in a space, ready to be followed by the
        /// device name.
        /// </summary>
        private static string PrettyFailureType(HardwareFindResult<TDeviceCommunication> failure)
        {
            string failureType;
            switch (failure.Status)
            {
                case ConnectivityAttemptStatus.CouldNotOpen:
                    failureType = "Problem opening a connection to ";
                    break;
                case ConnectivityAttemptStatus.InitializationFailed:
                    failureType = "Problem initializing ";
                    break;
                default:
                    failureType = "Unknown problem with ";
                    break;
            }

            return failureType;
        }

        private Task HandleComPortAlreadyInUse(string expectedComPort)
        {
            var problem = "Status: " + expectedComPort + " is currently in use by another program";
            // These three pieces switch the wording between singular and plural: with MoCoEnabled
            // false the text reads "USB cord for your load cell, reconnect it", and with it true
            // it reads "USB cords for your load cell and motor controller, reconnect them".
            var and = MoCoEnabled ? " and motor controller" : "";
            var s = MoCoEnabled ? "s" : "";
            var them = MoCoEnabled ? "them" : "it";

            var steps = "If you have another copy of the software open, please close that and press 'Try Connecting Again'.\n\n" +
                        $"If this does not resolve the problem, un-plug the USB cord{s} for your load cell{and}, " +
                        $"reconnect {them}, and press 'Try Connecting Again'.\n\n" +
                        "If you are still having trouble, please e-mail helpdesk@support.example.  The entire GALROZA support team will be alerted.  This is the fastest way for GALROZA to provide support.";

            // No inner exception is passed here, only the step text and the status line.
            var exception = new NeedsInterventionException(steps, problem, true);
            return Intervenable.NeedsUserIntervention(exception);
        }

        private Task HandleMissingComPort(HardwareFindResult<TDeviceCommunication> failure, string expectedComPort)
        {
            var nonCom1Ports = GetNonCom1Ports();

            // Despite its name, com1Exists is true when at least comPortCount ports other than
            // COM1 are listed. For example, with ports COM1 and COM4 and MoCoEnabled false, the
            // list is [COM4] and 1 >= 1, so 'Rediscover Devices' is offered; with only COM1 it is
            // not.
            var comPortCount = MoCoEnabled ? 2 : 1;
            var com1Exists = nonCom1Ports.Count >= comPortCount;
            var problem = $"Status: {expectedComPort} is not available.";
            var steps = "Try the steps below to resolve the issue:\n\n";

            // Motor controller failures start with the power check before any port advice.
            var useMotorComConfusionAdvice = failure.HardwareConnectorSourcePair.HardwarePiece == HardwarePiece.MotorController;

            var stepNumber = 1;

            // The button launches the device manager through shell execute on a thread-pool task;
            // the whole collection travels with the exception to NeedsUserIntervention.
            var buttons = new System.Collections.ObjectModel.ObservableCollection<ButtonDescription>{
                new ButtonDescription("Open Device Manager", () => Task.Run(() => { Process.Start(new ProcessStartInfo("devmgmt.msc") { UseShellExecute = true }); }))
            };

            if (useMotorComConfusionAdvice)
            {
                steps += $"{stepNumber}. " + CheckPowerLine;
                stepNumber++;
            }

            if (com1Exists)
            {
                steps += $"{stepNumber}. Press the 'Rediscover Devices' button below to re-verify the COM ports.\n\n";
                // Rediscovery resets the remembered source with true so that ports are found
                // again.
                buttons.Add(new ButtonDescription("Rediscover Devices", () => Intervenable.ResetRememberedSource(true)));
                stepNumber++;
            }

            // The step number depends on the steps before it: a motor controller failure that is
            // also offered rediscovery numbers this step 3.
            steps += $"{stepNumber}. " +
                     "Open the device manager (button below).  Tap to expand \"Ports (COM & LPT)\".  " +
                     "Un-plug and re-plug all of the USB cables connected to the computer.  If **" + expectedComPort + "** is displayed, press " +
                     "'Try Connecting Again' in the GALROZA software.\n\n";
            steps += SupportContactFooter;

            var exception = new NeedsInterventionException(steps, problem, true);

            return Intervenable.NeedsUserIntervention(exception, buttons);
        }

        private static string PrettyDeviceName(HardwareFindResult<TDeviceCommunication> failure)
        {
            // Any hardware piece other than LoadCell is labelled as the motor controller.
            if (failure.HardwareConnectorSourcePair.HardwarePiece != HardwarePiece.LoadCell)
            {
                return "Motor Controller";
            }

            return "Load Cell";
        }

        private static System.Collections.Generic.List<string> GetNonCom1Ports()
        {
            // Takes the current system port names and drops only an exact "COM1" entry.
            return System.IO.Ports.SerialPort.GetPortNames().Where(p => p != "COM1").ToList();
        }

        private static bool ComPortExists(string comPort)
        {
            // Exact, case-sensitive match against the ports present at the time of the call.
            return System.IO.Ports.SerialPort.GetPortNames().Contains(comPort);
        }

        private static string ParseComPort(string sourceIdentifier)
        {
            // Takes the text after the first colon, up to any second colon: an identifier such as
            // "A:COM3" gives "COM3" and "A:B:C" gives "B". The identifier must contain at least
            // one colon.
            return sourceIdentifier.Split(new []{':'})[1];
        }

        /// <summary>
        /// Builds the fallback exception used when no failure details exist; the hardware
        /// identifier line appears only when rememberedSource is non-null, and no inner exception
        /// is attached.
        /// </summary>
        private static NeedsInterventionException BuildExceptionForStrangeError(string reason, string rememberedSource = null)
        {
            var rememberedString = rememberedSource != null ? "Hardware Identifier: " + rememberedSource + "\n" : "";
            return new NeedsInterventionException(
                "Please e-mail helpdesk@support.example for support.\n\n" +
                rememberedString +
                "Reason: " + reason, null, true);
        }

        /// <summary>
        /// Guidance for when no device has been remembered yet. With MoCoEnabled it checks the
        /// serial port count; otherwise it gives Bluetooth and power steps.
        /// </summary>
        private Task DoFirstTimeConnectivity()
        {
            var problem = "Status: Hardware Detection Error";
            
            var steps = "Try these steps:\n\n";
            var stepNumber = 1;
            var buttons = new System.Collections.ObjectModel.ObservableCollection<ButtonDescription>();
            if (MoCoEnabled)
            {
                var nonCom1Ports = GetNonCom1Ports();

                //check to see if there are 2 COM ports.  If there aren't, have the user check that.
                if (nonCom1Ports.Count < 2)
                {
                    // Picks the verb for the count, so 1 reads "there is 1" and 0 reads "there are
                    // 0".
                    var s = nonCom1Ports.Count == 1 ? "is" : "are";
                    steps += $"GALROZA uses 2 COM ports.  Currently there {s} {nonCom1Ports.Count}.\n\n";
                    steps += $"{stepNumber}. " + CheckPowerLine;
                    stepNumber++;
                    // The expected total includes COM1 when it is present: 3 ports if COM1 is
                    // listed, 2 otherwise.
                    var comCount = System.IO.Ports.SerialPort.GetPortNames().Contains("COM1") ? 3 : 2;
                    steps += $"{stepNumber}. " +
                             OpenDeviceManagerCheckUsbConnectionsLine + $"  If {comCount} COM ports are displayed, " +
                             "press 'Try Connecting Again'.\n\n";
                    buttons.Add(new ButtonDescription("Open Device Manager", () => Task.Run(() => { Process.Start(new ProcessStartInfo("devmgmt.msc") { UseShellExecute = true }); })));
                }
                else
                {
                    // With enough ports present, the first recorded failure is given the generic
                    // message instead of detection steps.
                    var connectionFailure = Intervenable.ConnectionFailures.FirstOrDefault();
                    if (connectionFailure == null)
                    {
                        return Intervenable.NeedsUserIntervention(BuildExceptionForStrangeError("Could not get connection failure details"));
                    }

                    return GenericFailure(connectionFailure);
                }
            }
            else
            {
                // When BluetoothRadio.IsSupported reports false, a settings step and button are
                // added, and the next step becomes number 2.
                if (!BluetoothRadio.IsSupported)
                {
                    steps += $"{stepNumber}. Bluetooth is turned off.  Press the " +
                             "'Open Bluetooth Settings' button to open up the Bluetooth settings and turn it back on.  " +
                             "Then, press the 'Try Connecting Again' button.\n\n";
                    buttons.Add(new ButtonDescription("Open Bluetooth Settings", () => Task.Run(() => { Process.Start(new ProcessStartInfo("ms-settings:bluetooth") { UseShellExecute = true }); })));
                    stepNumber++;
                }

                steps += $"{stepNumber}. Check and make sure the GALROZA machine is turned on.  If it's not turned on, " +
                         "turn the machine on and then press 'Try Connecting Again'.\n\n";
            }
            steps += SupportContactFooter;

            // Even after the steps are built, at least one recorded failure is required; with
            // none, the generic fallback replaces these steps. The failure itself is not used in
            // the message.
            var firstFailure = Intervenable.ConnectionFailures.FirstOrDefault();
            if (firstFailure == null)
            {
                return Intervenable.NeedsUserIntervention(BuildExceptionForStrangeError("Could not get connection failure details"));
            }

            return Intervenable.NeedsUserIntervention(new NeedsInterventionException(steps, problem, true), buttons);
        }
    }
}
