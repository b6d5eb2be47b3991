/*
 * Turns hardware-connection events into status entries in the operations log, with one shared
 * instance per hardware piece. Both instances log under the same component name and differ only by
 * category key, which keeps load cell and motor controller entries apart. Each public method
 * builds a message from its arguments and passes it through LogStatus as a plain log entry, a
 * success, a failure wrapping an exception, or a user-performed action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galroza.Services.ForceCell.Bluetooth;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Services.ForceCell.Workaround;
using Galroza.Services.OperationsNotification.Interfaces;
using InTheHand.Net.Sockets;

namespace Galroza.Services.ForceCell.Logging
{
    public sealed class HardwareLogger
    {
        /// <summary>
        /// Lazy in its default thread-safe mode builds each instance at most once, on the first
        /// access of LoadCell or MotorController, so the constructor runs only for pieces that are
        /// used.
        /// </summary>
        private static readonly Lazy<HardwareLogger> LoadCellLog = new Lazy<HardwareLogger>(() => new HardwareLogger(HardwarePiece.LoadCell));
        private static readonly Lazy<HardwareLogger> MotorControllerLog = new Lazy<HardwareLogger>(() => new HardwareLogger(HardwarePiece.MotorController));
        private string Component { get; }
        private ICategoryKey CategoryKey { get; }

        /// <summary>
        /// The constructor is private, so instances come only from the two lazy fields; each
        /// instance registers the shared component name with OpsLogging when it is created.
        /// </summary>
        private HardwareLogger(HardwarePiece hwPiece)
        {
            Component = "hardware-connectivity";
            CategoryKey = new HardwareCategoryKey(hwPiece);
            OpsLogging.RegisterComponent(Component);
        }

        public static HardwareLogger LoadCell => LoadCellLog.Value;
        public static HardwareLogger MotorController => MotorControllerLog.Value;

        /// <summary>
        /// Every entry goes out through this method and carries this instance's component and
        /// category key.
        /// </summary>
        private void LogStatus(IStatusDetails details)
        {
            OpsLogging.LogStatus(Component, CategoryKey, details);
        }

        public void ReadSourceConnectStart(string sourceIdentifier)
        {
            LogStatus(StatusDetails.Log($"Attempting to connect to: {sourceIdentifier}"));
        }

        /// <summary>
        /// StatusDetails.Failed receives an exception here, so the failure text is wrapped in a new
        /// Exception; the other failure methods below do the same.
        /// </summary>
        public void ReadSourceConnectFailed(string sourceIdentifier, string reason)
        {
            LogStatus(StatusDetails.Failed(new Exception($"Could not connect to: {sourceIdentifier}.  Because: {reason}")));
        }

        public void ReadSourceConnectSucceeded(string dataSourceIdentifier, string boardType)
        {
            LogStatus(StatusDetails.Successful($"Connected to: {dataSourceIdentifier} / Board type: {boardType}"));
        }

        public void ReadSourceOpenStart(IDataReadSource readSource)
        {
            LogStatus(StatusDetails.Log($"Trying to open: {readSource.SourceDescription} ({readSource.DeviceType})"));
        }

        public void ReadSourceOpenFailed(IDataReadSource readSource, string message)
        {
            LogStatus(StatusDetails.Log($"Could not open: {readSource.SourceDescription} ({readSource.DeviceType}): {message}"));
        }

        public void ReadSourceOpenSucceeded(IDataReadSource readSource)
        {
            LogStatus(StatusDetails.Log($"Opened: {readSource.SourceDescription} ({readSource.DeviceType})"));
        }

        public void DiscoveryStarting()
        {
            LogStatus(StatusDetails.Log("Starting hardware device discovery"));
        }

        public void DiscoveryFinished(List<string> readersFound)
        {
            // Aggregate takes the header as its seed and appends each entry on its own line, and
            // the Bluetooth count is a case-sensitive substring match. For example, two entries
            // with one containing "Bluetooth" give a header reporting 2 devices (1 are Bluetooth),
            // a blank line, then both names.
            LogStatus(StatusDetails.Log(readersFound.Aggregate($"Hardware Discovery Finished: Found {readersFound.Count} devices ({readersFound.Count(r => r.Contains("Bluetooth"))} are Bluetooth)\n\n", (s, source) => s + source + "\n")));
        }

        public void RequiresUserIntervention(NeedsInterventionException nie)
        {
            // The NeedsInterventionException is passed as the failure itself instead of being
            // wrapped in a new exception.
            LogStatus(StatusDetails.Failed(nie));
        }

        public void PairUnpairWorkaroundStart(string sourceIdentifier, WorkaroundStatus status)
        {
            // UnpairAttempts is shown as the caller's status holds it at this point; this method
            // does not change it.
            LogStatus(StatusDetails.Log($"Starting Pair / Unpair Workaround attempt #{status.UnpairAttempts} on {sourceIdentifier}"));
        }

        public void PairUnpairWorkaroundSucceeded(string sourceIdentifier, WorkaroundStatus status)
        {
            LogStatus(StatusDetails.Log($"Pair / Unpair Workaround Succeeded for {sourceIdentifier}.  It took {status.UnpairAttempts} attempts."));
        }

        public void PairUnpairWorkaroundFailed(string sourceIdentifier, WorkaroundStatus workaroundStatus)
        {
            LogStatus(StatusDetails.Failed(new Exception($"Pair / Unpair Workaround attempt #{workaroundStatus.UnpairAttempts} on {sourceIdentifier} failed!")));
        }

        /// <summary>
        /// This entry is recorded as a user-performed action, unlike the matching success and
        /// failure entries.
        /// </summary>
        public void UnpairStart(IDataReadSource source)
        {
            LogStatus(StatusDetails.UserPerformedAction($"Unpairing: {source.SourceDescription} ({source.DeviceType})"));
        }

        /// <summary>
        /// The BluetoothDeviceInfo overloads always label the type DeviceType.Bluetooth and name
        /// the device through Describe, while the IDataReadSource overloads take both from the
        /// source.
        /// </summary>
        public void UnpairStart(BluetoothDeviceInfo device)
        {
            LogStatus(StatusDetails.UserPerformedAction($"Unpairing: {device.Describe()} ({DeviceType.Bluetooth})"));
        }

        public void UnpairSuccess(BluetoothDeviceInfo device)
        {
            LogStatus(StatusDetails.Log($"Unpaired: {device.Describe()} ({DeviceType.Bluetooth})"));
        }

        public void UnpairSuccess(IDataReadSource source)
        {
            LogStatus(StatusDetails.Log($"Unpaired: {source.SourceDescription} ({source.DeviceType})"));
        }

        public void UnpairFailed(IDataReadSource source)
        {
            LogStatus(StatusDetails.Failed(new Exception($"Unpair Failed: {source.SourceDescription} ({source.DeviceType})")));
        }

        public void UnpairFailed(BluetoothDeviceInfo device)
        {
            LogStatus(StatusDetails.Failed(new Exception($"Unpair Failed: {device.Describe()} ({DeviceType.Bluetooth})")));
        }

        public void PairAttemptBeginning(BluetoothDeviceInfo device, string pin)
        {
            LogStatus(StatusDetails.Log($"Pairing: {device.Describe()} ({DeviceType.Bluetooth}) using pin: {pin}"));
        }

        public void PairAttemptSuccess(BluetoothDeviceInfo device, string pin)
        {
            LogStatus(StatusDetails.Log($"Paired: {device.Describe()} ({DeviceType.Bluetooth}) using pin: {pin}"));
        }

        public void PairAttemptFailed(BluetoothDeviceInfo device, string pin)
        {
            LogStatus(StatusDetails.Failed(new Exception($"Pair Failed: {device.Describe()} ({DeviceType.Bluetooth}) using pin: {pin}")));
        }

        public void DeviceMarkedReady(string sourceIdentifier)
        {
            LogStatus(StatusDetails.Successful($"Device Marked Ready: {sourceIdentifier}"));
        }

        public void DeviceMarkedNeedsHomeFinding(string sourceIdentifier)
        {
            LogStatus(StatusDetails.Log($"Device Marked as Needs to Perform Home Finding: {sourceIdentifier}"));
        }
    }
}
