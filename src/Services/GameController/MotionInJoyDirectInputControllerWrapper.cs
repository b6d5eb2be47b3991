/*
 * Reads a DirectInput joystick and maps it to logical buttons. Once a restart is flagged, each
 * CheckState does nothing. Otherwise it searches for a device while unplugged and polls it while
 * plugged in. Discovery prefers a device whose name contains "MotioninJoy" and falls back to an
 * Xbox 360 or Xbox One gamepad, and each kind is read with its own layout. Any read failure
 * releases all buttons and marks the device unplugged, so the next CheckState searches again.
 */
using System.Threading;
using System.Threading.Tasks;
using Galroza.Util.Extensions;
using SharpDX;
using SharpDX.DirectInput;

namespace Galroza.Services.GameController
{
    public class MotionInJoyDirectInputControllerWrapper : ControllerWrapperBase
    {
        private DirectInput _directInput;
        private Joystick _joystick;
        private bool _motionInJoyMode;

        /// <summary>
        /// The two IsPluggedIn checks are not else-linked, so a device found during this call is
        /// also polled in the same call.
        /// </summary>
        public override async Task CheckState()
        {
            if (NeedsComputerRestart)
            {
                return;
            }
            if (!IsPluggedIn)
            {
                await CheckForPluggedIn();
            }

            if (IsPluggedIn)
            {
                UpdateState();
            }
        }

        private void UpdateState()
        {
            try
            {
                _joystick.Poll();
                var pad = _joystick.GetCurrentState();

                if (pad != null)
                {
                    if (_motionInJoyMode)
                    {
                        // MotionInJoy layout: the stick axes act as a d-pad, but only at their
                        // exact end values. For example, X equal to 65535 means IncreaseSpeed and
                        // Y equal to 0 means MoveMotorForward, so a partly pushed stick reads as
                        // released.
                        UpdateButtonSet(ButtonType.ThirdButton, pad.Buttons[6] || pad.Buttons[4]);
                        UpdateButtonSet(ButtonType.GoForward, pad.Buttons[2]);
                        UpdateButtonSet(ButtonType.GoBack, pad.Buttons[1]);
                        UpdateButtonSet(ButtonType.IncreaseSpeed, pad.X == 65535);
                        UpdateButtonSet(ButtonType.DecreaseSpeed, pad.X == 0);
                        UpdateButtonSet(ButtonType.MoveMotorForward, pad.Y == 0);
                        UpdateButtonSet(ButtonType.MoveMotorBackward, pad.Y == 65535);
                    }
                    else
                    {
                        // Xbox layout: the hat switch reports angles in hundredths of a degree (0,
                        // 9000, 18000, 27000). A diagonal such as 4500 matches none of them and
                        // releases all four direction buttons. Home and MoveToKnownPosition are
                        // never set in either layout.
                        UpdateButtonSet(ButtonType.ThirdButton, pad.Z > 32767 || pad.Buttons[7]);
                        UpdateButtonSet(ButtonType.GoForward, pad.Buttons[0]);
                        UpdateButtonSet(ButtonType.GoBack, pad.Buttons[1]);
                        UpdateButtonSet(ButtonType.IncreaseSpeed, pad.PointOfViewControllers[0] == 9000);
                        UpdateButtonSet(ButtonType.DecreaseSpeed, pad.PointOfViewControllers[0] == 27000);
                        UpdateButtonSet(ButtonType.MoveMotorForward, pad.PointOfViewControllers[0] == 0);
                        UpdateButtonSet(ButtonType.MoveMotorBackward, pad.PointOfViewControllers[0] == 18000);
                    }
                }
                else
                {
                    // A null state is treated as a disconnect.
                    DestroyJoystick();
                }
            }
            catch
            {
                // Any exception from Poll, GetCurrentState or the array reads, such as an index
                // past a device's button count, is treated as a disconnect.
                DestroyJoystick();
            }
        }

        /// <summary>
        /// Releasing all seven mapped buttons first means listeners get ButtonReleased for any
        /// button that was held, instead of seeing it stay down after the device is lost.
        /// </summary>
        private void DestroyJoystick()
        {
            UpdateButtonSet(ButtonType.ThirdButton, false);
            UpdateButtonSet(ButtonType.GoForward, false);
            UpdateButtonSet(ButtonType.GoBack, false);
            UpdateButtonSet(ButtonType.IncreaseSpeed, false);
            UpdateButtonSet(ButtonType.DecreaseSpeed, false);
            UpdateButtonSet(ButtonType.MoveMotorForward, false);
            UpdateButtonSet(ButtonType.MoveMotorBackward, false);
            IsPluggedIn = false;
            _joystick = null;
        }

        private async Task CheckForPluggedIn()
        {
            // If DirectInput cannot be created, the search is skipped for this call.
            if (!await EnsureDirectInputInitialized())
            {
                return;
            }
            
            // MotionInJoy devices are searched among the FirstPerson device type; the first match
            // wins and ends the search.
            foreach (var deviceInstance in _directInput.GetDevices(DeviceType.FirstPerson, DeviceEnumerationFlags.AllDevices))
            {
                if (deviceInstance.InstanceName.Contains("MotioninJoy"))
                {
                    CreateJoystick(deviceInstance, true);
                    return;
                }
            }

            // The name check is case-insensitive because the name is upper-cased first.
            foreach (var deviceInstance in _directInput.GetDevices(DeviceType.Gamepad, DeviceEnumerationFlags.AllDevices))
            {
                // Check for Xbox controller
                var name = deviceInstance.InstanceName.ToUpperInvariant();
                if (name.Contains("XBOX 360") || name.Contains("XBOX ONE"))
                {
                    CreateJoystick(deviceInstance, false);
                    return;
                }
            }

            // Blocks the calling thread for 100 ms when no device matched, so each unsuccessful
            // search takes at least that long.
            Thread.Sleep(100);
        }

        private async Task<bool> EnsureDirectInputInitialized()
        {
            if (_directInput != null)
            {
                return true;
            }

            if (NeedsComputerRestart)
            {
                return false;
            }

            // It would be nice to just call `new DirectInput()` but it has been observed to hang for minutes
            // on machines that might not have the drivers installed.
            var (didConstruct, directInput) = await Task.Factory.StartNew(() => new DirectInput(), TaskCreationOptions.RunContinuationsAsynchronously)
                .RanWithinTimeout(System.TimeSpan.FromSeconds(2));

            // If the construction did not report success within the two-second limit,
            // NeedsComputerRestart is set. Both CheckState and this method return early on that
            // flag, so DirectInput is never tried again on this instance.
            if (!didConstruct)
            {
                NeedsComputerRestart = true;
                return false;
            }

            NeedsComputerRestart = false;
            _directInput = directInput;
            return true;
        }

        private void CreateJoystick(DeviceInstance device, bool motionInJoyMode)
        {
            try
            {
                // IsPluggedIn is set before configuration. If a later step throws, the flag stays
                // true, and the next poll's failure goes through DestroyJoystick back to
                // searching. If the constructor throws, nothing changes.
                _joystick = new Joystick(_directInput, device.InstanceGuid);
                IsPluggedIn = true;
                // DirectInput allows the buffer size to change only while the device is
                // unacquired, so this must come before Acquire.
                _joystick.Properties.BufferSize = 128;
                _joystick.Acquire();
                _motionInJoyMode = motionInJoyMode;
            }
            catch (SharpDXException)
            {
                // this happens when we have issues with device not being there?
            }
        }
    }
}
