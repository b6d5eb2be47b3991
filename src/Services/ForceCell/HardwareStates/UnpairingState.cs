/*
 * Two unpairing states. UnpairAllState closes read sources, then removes each paired Bluetooth
 * device that IsProbablyAnGalrozaDevice accepts, one at a time, and awaits its next action only
 * once all succeed. UnpairingState removes only the device behind the current connector/source
 * pair and treats a missing pair or a non-Bluetooth source as nothing to do. In both, removal is
 * retried through Retry.UntilTrue and then confirmed by waiting for the device to stop being
 * authenticated. A failure is reported through NeedsUserIntervention and skips the next action.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.Bluetooth;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Util;
using InTheHand.Net.Bluetooth;

namespace Galroza.Services.ForceCell.HardwareStates
{
    public sealed class UnpairAllState : BaseState
    {
        private readonly IUnpairStateCompatible _context;
        /// <summary>
        /// Awaited only after every matching device has unpaired; any failure returns before it.
        /// </summary>
        private readonly Func<Task> _doNextAction;

        public UnpairAllState(IUnpairStateCompatible context, Func<Task> doNextAction)
        {
            _context = context;
            _doNextAction = doNextAction;
            MainStatus = "Un-pairing the Bluetooth connection";
        }

        public override ConnectivityStatus Status { get; }
        public override async Task ApplyState()
        {
            // Sources are closed even when no paired device matches, in which case the loop is
            // empty and the next action runs directly.
            _context.CloseReadSources();
            var devices = await BluetoothDeviceDiscovery.FindBluetoothDevices(BluetoothType.Paired);
            foreach (var device in devices.Where(d => d.IsProbablyAnGalrozaDevice()))
            {
                SubStatus = $"Unpairing: {device.Describe()}";
                _context.OpsLogger.UnpairStart(device);
                // RemoveDevice returns a bool synchronously, so it is wrapped in a completed task
                // to fit Retry.UntilTrue, which decides how often to retry.
                var result = await Retry.UntilTrue(() => Task.FromResult(BluetoothSecurity.RemoveDevice(device.DeviceAddress)))
                    .ConfigureAwait(true);
                if (result)
                {
                    SubStatus = $"Waiting for {device.Describe()} to finish un-pairing.";
                    // A true from RemoveDevice is not taken alone; the device must also stop
                    // reporting as authenticated.
                    var unpaired = await device.WaitUntilNoLongerAuthenticated().ConfigureAwait(true);
                    if (unpaired)
                    {
                        _context.OpsLogger.UnpairSuccess(device);
                    }
                    else
                    {
                        _context.OpsLogger.UnpairFailed(device);
                        await _context.NeedsUserIntervention(new NeedsInterventionException($"We were unable to successfully un-pair {device.Describe()}.  Windows supposedly unpaired the Bluetooth, but it's still showing as paired.  Please contact GALROZA support."));
                        // Returning here leaves any later devices paired and never runs the next
                        // action.
                        return;
                    }
                }
                else
                {
                    _context.OpsLogger.UnpairFailed(device);
                    await _context.NeedsUserIntervention(new NeedsInterventionException($"We were unable to successfully un-pair {device.Describe()}.  Our attempts to un-pair the Bluetooth failed.  Please contact GALROZA support."));
                    return;
                }
            }

            await _doNextAction.Invoke();
        }
    }

    public sealed class UnpairingState : BaseState
    {
        private readonly IUnpairStateCompatible _context;
        /// <summary>
        /// A synchronous Action, invoked without awaiting, unlike UnpairAllState's
        /// Func&lt;Task&gt;.
        /// </summary>
        private readonly Action _doNextAction;

        public UnpairingState(IUnpairStateCompatible context, Action doNextAction)
        {
            _context = context;
            _doNextAction = doNextAction;
            MainStatus = "Un-pairing the Bluetooth connection";
        }

        public override ConnectivityStatus Status { get; }
        public override async Task ApplyState()
        {
            // No pair means nothing to unpair, so read sources stay open and the next action runs
            // at once.
            if (_context.ConnectorSourcePair == null)
            {
                _doNextAction.Invoke();
                return;
            }

            _context.CloseReadSources();
            SubStatus = $"Unpairing {_context.ConnectorSourcePair.DataSourceIdentifier}";
            var (valid, dataReader) = _context.SourceState.GetDataSource(_context.ConnectorSourcePair.DataSourceIdentifier, _context.HardwarePiece);
            // A failed lookup or non-Bluetooth source is skipped rather than thrown, unlike in
            // PairingState.
            if (!(dataReader is BluetoothDataSource bluetoothReader) || !valid)
            {
                _doNextAction.Invoke();
                return;
            }

            _context.OpsLogger.UnpairStart(bluetoothReader);
            var device = bluetoothReader.Device;
            var result = await Retry.UntilTrue(() => Task.FromResult(BluetoothSecurity.RemoveDevice(device.DeviceAddress)))
                .ConfigureAwait(true);
            if (result)
            {
                SubStatus = $"Waiting for {bluetoothReader.SourceDescription} to finish un-pairing.";
                var unpaired = await device.WaitUntilNoLongerAuthenticated().ConfigureAwait(true);
                if (unpaired)
                {
                    _context.OpsLogger.UnpairSuccess(bluetoothReader);
                    _doNextAction.Invoke();
                    return;
                }
            }

            // Reached both when removal fails and when the device stays authenticated; result
            // picks which reason the message gives, and the next action is not run.
            _context.OpsLogger.UnpairFailed(bluetoothReader);
            var method = result ? "Windows supposedly unpaired the Bluetooth, but it's still showing as paired." : "Our attempts to un-pair the Bluetooth failed.";
            await _context.NeedsUserIntervention(new NeedsInterventionException($"We were unable to successfully un-pair the Bluetooth.  {method}  Please contact GALROZA support."));
        }
    }
}
