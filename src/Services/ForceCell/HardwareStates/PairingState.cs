/*
 * Drives Bluetooth pairing for the current connector/source pair. It resolves the pair's data
 * source and waits for the device to become ready. It then pairs the device while waiting up to 90
 * seconds for a serial port, pauses 20 seconds and hands back to the context's ConnectToDevice.
 * Each failure after the source lookup goes to NeedsUserIntervention with its own message and ends
 * the state, while a failed or non-Bluetooth lookup throws instead. SubStatus is updated before
 * each long wait.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.Bluetooth;
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Services.ForceCell.Logging;
using InTheHand.Net.Sockets;

namespace Galroza.Services.ForceCell.HardwareStates
{
    public sealed class PairingState : BaseState
    {
        private readonly IPairingStateCompatible _context;

        public PairingState(IPairingStateCompatible context)
        {
            _context = context;
            MainStatus = "Pairing GALROZA Bluetooth";
        }

        public override ConnectivityStatus Status { get; }

        public override async Task ApplyState()
        {
            var (valid, dataReader) = _context.SourceState.GetDataSource(_context.ConnectorSourcePair.DataSourceIdentifier, _context.HardwarePiece);
            // A failed lookup or a non-Bluetooth source is thrown as a plain Exception rather than
            // routed to NeedsUserIntervention.
            if (!(dataReader is BluetoothDataSource bluetoothReader) || !valid)
            {
                throw new Exception("Was expecting a Bluetooth Data Reader!");
            }

            var device = bluetoothReader.Device;
            SubStatus = $"Waiting for {device.Describe()} to become ready to pair...";

            // The stopwatch only feeds the elapsed time into the inner exception when the device
            // never becomes ready.
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            if (!await EnsureDeviceIsReady(device))
            {
                stopwatch.Stop();
                await _context.NeedsUserIntervention(new NeedsInterventionException($"After several automatic attempts, {device.Describe()} is not available to pair yet.  Try restarting the base GALROZA hardware and then press Try Connecting Again.  If this issue persists, please contact GALROZA support.", new Exception($"After waiting: {stopwatch.Elapsed.TotalSeconds:F2}, {device.Describe()} did not become available.")));
                return;
            }

            SubStatus = $"Attempting to pair {device.Describe()} and waiting for Windows to configure it...";

            // The 90-second limit covers both pairing and the serial port appearing; the result
            // reports the two outcomes separately.
            var waitResult = await device.PairBluetoothAndWaitForSerial(TimeSpan.FromSeconds(90), HardwareLogger.LoadCell).ConfigureAwait(true);
            if (!waitResult.PairWorked)
            {
                await _context.NeedsUserIntervention(new NeedsInterventionException($"We were unable to automatically pair: {device.Describe()}.  Try restarting the base GALROZA hardware and click on Try Connecting Again.  If you've already done this, please contact GALROZA support."));
                return;
            }

            if (!waitResult.HasSerialPort)
            {
                await _context.NeedsUserIntervention(new NeedsInterventionException($"We paired: {device.Describe()}, and either Windows hasn't finished setting it up or the base GALROZA hardware needs to be restarted.\n\nIf Windows is still configuring the device, wait until that finishes and click on Try Connecting Again.  If not, restart the base GALROZA hardware and click on Try Connecting Again."));
                return;
            }

            SubStatus = "Bluetooth Paired.  Waiting for setup to finish.";
            // A fixed 20-second pause follows pairing before ConnectToDevice reuses the same pair.
            await Task.Delay(TimeSpan.FromSeconds(20)).ConfigureAwait(true);
            await _context.ConnectToDevice(_context.ConnectorSourcePair);
        }

        /// <summary>
        /// Returns at once if the device is ready. Otherwise it runs up to six rounds: each
        /// rediscovers discoverable devices, takes the first entry whose text contains the device
        /// address in its "N" format, and asks the source looked up for it whether its device is
        /// ready. A 3-second delay follows every unsuccessful round, so six rounds add at least 18
        /// seconds beyond discovery time.
        /// </summary>
        private async Task<bool> EnsureDeviceIsReady(BluetoothDeviceInfo device)
        {
            if (device.IsReadyToPair())
            {
                return true;
            }

            var attempts = 0;
            while (!device.IsReadyToPair() && attempts < 6)
            {
                var availableBluetoothPorts = (await BluetoothDeviceDiscovery.DiscoverDevices(BluetoothType.Discoverable)).Where(s => s.Contains(device.DeviceAddress.ToString("N"))).ToArray();
                if (availableBluetoothPorts.Any())
                {
                    var dataSource = availableBluetoothPorts.First();

                    var (found, source) = _context.SourceState.GetDataSource(dataSource, _context.HardwarePiece);
                    if (found && source is BluetoothDataSource btSource && btSource.Device.IsReadyToPair())
                    {
                        return true;
                    }
                }

                attempts += 1;
                await Task.Delay(TimeSpan.FromSeconds(3));
            }

            // A final check catches readiness that arrived during the last delay.
            return device.IsReadyToPair();
        }
    }
}
