/*
 * Queries the WMI Win32_PnPEntity class for a USB device with a fixed hardware ID. It reports
 * whether that device is present and whether its name or manufacturer contains one of two fixed
 * substrings. CheckForController caches the last result in two nullable fields and raises
 * ControllerDetected on the first call and whenever either value changes. BeginPolling repeats
 * that check every three seconds until its token is cancelled. Of the two static query variants,
 * one filters by DeviceID inside the WQL query and the other fetches every entity and filters by
 * HardwareID in memory.
 */
using System;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Services.GameController;

namespace Galroza.Services.ControllerDetection
{
    public class WmiPsMoveNavControllerDetector :
        IDisposable
    {
        /// <summary>
        /// Null until the first check, which makes the first CheckForController call always raise
        /// the event.
        /// </summary>
        private bool? _pluggedIn;
        private bool? _hasRightDriver;

        public event EventHandler<ControllerDetectionEventArgs> ControllerDetected;

        /// <summary>
        /// Check WMI to see if there is a PS Move Navigation Controller plugged in.
        /// </summary>
        public void CheckForController()
        {
            var (pluggedIn, hasRightDriver) = CheckForPluggedInController();

            // Example: a cached (true, false) and a new (true, false) returns silently, while a
            // new (true, true) updates the cache and raises the event.
            if ((_pluggedIn != null && _pluggedIn.Value == pluggedIn) &&
                (_hasRightDriver != null && _hasRightDriver.Value == hasRightDriver))
            {
                return;
            }

            _pluggedIn = pluggedIn;
            _hasRightDriver = hasRightDriver;
            
            ControllerDetected?.Invoke(this,
                new ControllerDetectionEventArgs(pluggedIn, hasRightDriver));
        }

        /// <summary>
        /// Returns on the first matching entity; with no match the loop body never runs and (false,
        /// false) is returned.
        /// </summary>
        internal static Tuple<bool, bool> CheckForPluggedInController()
        {
            using (var objSearcher = new ManagementObjectSearcher(
                       "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE \"USB\\\\VID_054C&PID_042F%\""))
            {
                using (var objCollection = objSearcher.Get())
                {
                    foreach (var navDevice in objCollection)
                    {
                        var hasRightDriver = IsCorrectDriver(navDevice);

                        return Tuple.Create(navDevice != null, hasRightDriver);
                    }
                }
            }

            return Tuple.Create(false, false);
        }

        internal static Tuple<bool, bool> CheckForPluggedInControllerLargerQuery()
        {
            using (var objSearcher = new ManagementObjectSearcher(
                       "SELECT * FROM Win32_PnPEntity"))
            {
                using (var objCollection = objSearcher.Get())
                {
                    // Every Plug and Play entity is fetched and filtered here, so cost grows with
                    // device count. FirstOrDefault yields null on no match, which IsCorrectDriver
                    // turns into false.
                    var navDevice = objCollection.Cast<ManagementBaseObject>().Where(IsPsMoveController).FirstOrDefault();
                    var hasRightDriver = IsCorrectDriver(navDevice);

                    return Tuple.Create(navDevice != null, hasRightDriver);
                }
            }
        }

        private static bool IsCorrectDriver(ManagementBaseObject navDevice)
        {
            // The "as string" and "?." guards make a missing or non-string property count as false
            // instead of throwing.
            return navDevice != null &&
                   ((navDevice.Properties["Name"].Value as string)?.Contains("MotioninJoy") == true ||
                    (navDevice.Properties["Manufacturer"].Value as string)?.Contains("Nefarius") == true);
        }
        
        private static bool IsPsMoveController(ManagementBaseObject m)
        {
            // HardwareID holds a string array, and Contains is LINQ exact element equality, unlike
            // the prefix LIKE match in the specialized query.
            var hid = (string[])m.Properties["HardwareID"].Value;
            return hid != null && hid.Contains("USB\\VID_054C&PID_042F");
        }

        public async void BeginPolling(CancellationToken token = default)
        {
            // Polling is skipped entirely once a device with the right driver has already been
            // recorded.
            if (this._pluggedIn == true && this._hasRightDriver == true)
            {
                return;
            }

            try
            {
                while (!token.IsCancellationRequested)
                {
                    CheckForController();
                    // Cancelling during the delay throws TaskCanceledException, caught below to
                    // end quietly; cancelling between iterations ends the loop through the while
                    // condition.
                    await Task.Delay(TimeSpan.FromSeconds(3), token);
                }
            }
            catch (TaskCanceledException)
            {
                // fine
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Immutable snapshot of one check result, passed to ControllerDetected subscribers.
    /// </summary>
    public class ControllerDetectionEventArgs : EventArgs
    {
        public ControllerDetectionEventArgs(bool isPluggedIn, bool hasCorrectDriver)
        {
            IsPluggedIn = isPluggedIn;
            HasCorrectDriver = hasCorrectDriver;
        }

        public bool HasCorrectDriver { get; }

        public bool IsPluggedIn { get; }
    }
}
