// Stands in for SharpDX.DirectInput (DirectInput game controllers), on a computer with no game
// controller attached: enumeration finds no devices and opening a device fails.

using System;
using System.Collections.Generic;

namespace SharpDX.DirectInput
{
    public enum DeviceType
    {
        Gamepad = 21,
        FirstPerson = 24
    }

    [Flags]
    public enum DeviceEnumerationFlags
    {
        AllDevices = 0
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; set; }

        public string InstanceName { get; set; }
    }

    public class DirectInput : IDisposable
    {
        private readonly List<DeviceInstance> _attachedDevices = new List<DeviceInstance>();

        /// <summary>
        /// Both arguments are ignored and the list is always empty, whereas SharpDX enumerates the
        /// attached devices of the given type; so the Joystick constructor, which accepts only
        /// guids from this list, always throws here.
        /// </summary>
        public IList<DeviceInstance> GetDevices(DeviceType deviceType, DeviceEnumerationFlags flags)
        {
            return _attachedDevices.AsReadOnly();
        }

        internal bool IsAttached(Guid instanceGuid)
        {
            return _attachedDevices.Exists(d => d.InstanceGuid == instanceGuid);
        }

        public void Dispose()
        {
        }
    }

    public class JoystickProperties
    {
        public int BufferSize { get; set; }
    }

    public class JoystickState
    {
        public bool[] Buttons { get; } = new bool[128];

        public int X { get; set; }

        public int Y { get; set; }

        public int Z { get; set; }

        public int[] PointOfViewControllers { get; } = { -1, -1, -1, -1 };
    }

    public class Joystick : IDisposable
    {
        private const int DeviceNotRegistered = unchecked((int) 0x80040154);

        private bool _acquired;

        public Joystick(DirectInput directInput, Guid deviceGuid)
        {
            if (directInput == null)
                throw new ArgumentNullException(nameof(directInput));
            if (!directInput.IsAttached(deviceGuid))
                throw new SharpDXException(new Result(DeviceNotRegistered), "The device is not attached.");
        }

        public JoystickProperties Properties { get; } = new JoystickProperties();

        public void Acquire()
        {
            _acquired = true;
        }

        public void Poll()
        {
            if (!_acquired)
                throw new SharpDXException(new Result(DeviceNotRegistered), "The device is not acquired.");
        }

        public JoystickState GetCurrentState()
        {
            Poll();
            return new JoystickState();
        }

        public void Dispose()
        {
            _acquired = false;
        }
    }
}
