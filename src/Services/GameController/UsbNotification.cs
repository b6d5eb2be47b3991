/*
 * Wraps Win32 device notification so a window receives WM_DEVICECHANGE messages for USB device
 * interfaces. RegisterUsbDeviceNotification builds a DEV_BROADCAST_DEVICEINTERFACE filter for the
 * USB device interface class and registers the given window with it. The handle is a single static
 * field, so UnregisterUsbDeviceNotification can undo only the most recent registration. The public
 * constants identify the message and its arrival and removal codes.
 */
using System;
using System.Runtime.InteropServices;

namespace Galroza.Services.GameController
{
    internal static class UsbNotification
    {
        public const int DbtDeviceArrival = 0x8000; // system detected a new device        
        public const int DbtDeviceRemoveComplete = 0x8004; // device is gone      
        public const int WmDeviceChange = 0x0219; // device change event      
        private const int DbtDevTypDeviceInterface = 5;
        private static readonly Guid GuidDevInterfaceUsbDevice = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED"); // USB devices
        private static IntPtr _notificationHandle;

        [StructLayout(LayoutKind.Sequential)]
        private struct DevBroadcastDeviceInterface
        {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid ClassGuid;
            /// <summary>
            /// Name is the first character of the variable-length device name; in a filter it is
            /// left zero.
            /// </summary>
            internal short Name;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);
        
        [DllImport("user32.dll")]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        public static void RegisterUsbDeviceNotification(IntPtr windowHandle)
        {
            var devBroadcastDeviceInterface = new DevBroadcastDeviceInterface
            {
                DeviceType = DbtDevTypDeviceInterface,
                Reserved = 0,
                ClassGuid = GuidDevInterfaceUsbDevice,
                Name = 0
            };

            // Size is filled in after the other fields because Win32 reads it to know how large
            // the marshalled structure is.
            devBroadcastDeviceInterface.Size = Marshal.SizeOf(devBroadcastDeviceInterface);
            var devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(devBroadcastDeviceInterface.Size);
            Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

            // Flags of 0 tell Win32 that the recipient is a window handle, so notifications arrive
            // as window messages.
            _notificationHandle = RegisterDeviceNotification(windowHandle, devBroadcastDeviceInterfaceBuffer, 0);
        }

        public static void UnregisterUsbDeviceNotification()
        {
            UnregisterDeviceNotification(_notificationHandle);
        }
    }
}
