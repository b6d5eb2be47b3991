// Stands in for 32feet.NET (InTheHand.Net.Personal): Bluetooth addresses, devices, clients and pairing,
// on a computer that has no Bluetooth radio: no radio is found, discovery finds no devices,
// connections and pairing fail.

using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Bluetooth.Factory;
using InTheHand.Net.Sockets;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress : IEquatable<BluetoothAddress>
    {
        private readonly ulong _address;

        public BluetoothAddress(ulong address)
        {
            _address = address & 0xFFFFFFFFFFFFUL;
        }

        public static BluetoothAddress Parse(string bluetoothString)
        {
            if (bluetoothString == null)
                throw new ArgumentNullException(nameof(bluetoothString));

            var hex = bluetoothString.Replace(":", "").Replace("-", "").Trim();
            if (hex.Length != 12 || !ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
                throw new FormatException($"'{bluetoothString}' is not a Bluetooth address.");
            return new BluetoothAddress(value);
        }

        public override string ToString()
        {
            return ToString("N");
        }

        public string ToString(string format)
        {
            var plain = _address.ToString("X12", CultureInfo.InvariantCulture);
            switch (format)
            {
                case null:
                case "":
                case "N":
                    return plain;
                case "C":
                    return string.Join(":", Split(plain));
                default:
                    throw new FormatException($"Unknown Bluetooth address format '{format}'.");
            }
        }

        private static string[] Split(string plain)
        {
            var parts = new string[6];
            for (var i = 0; i < 6; i++)
                parts[i] = plain.Substring(i * 2, 2);
            return parts;
        }

        public bool Equals(BluetoothAddress other)
        {
            return other != null && other._address == _address;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as BluetoothAddress);
        }

        public override int GetHashCode()
        {
            return _address.GetHashCode();
        }
    }

    public class BluetoothEndPoint : EndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
            : this(address, service, -1)
        {
        }

        public BluetoothEndPoint(BluetoothAddress address, Guid service, int port)
        {
            Address = address;
            Service = service;
            Port = port;
        }

        public BluetoothAddress Address { get; }

        public Guid Service { get; }

        public int Port { get; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public sealed class BluetoothRadio
    {
        private BluetoothRadio()
        {
        }

        // This computer's stack reports no radio.
        public static BluetoothRadio PrimaryRadio => null;

        public static bool IsSupported => PrimaryRadio != null;

        public BluetoothAddress LocalAddress { get; private set; }

        public BluetoothFactory StackFactory { get; private set; }
    }

    public static class BluetoothSecurity
    {
        // Without a radio no device can be paired or removed.
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            return false;
        }

        public static bool RemoveDevice(BluetoothAddress device)
        {
            return false;
        }
    }

    public sealed class ServiceRecord
    {
    }
}

namespace InTheHand.Net.Bluetooth.Factory
{
    public class BluetoothFactory
    {
        public BluetoothDeviceInfo CreateBluetoothDeviceInfo(BluetoothAddress address)
        {
            return new BluetoothDeviceInfo(address);
        }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address ?? throw new ArgumentNullException(nameof(address));
            DeviceName = address.ToString("C");
        }

        public BluetoothAddress DeviceAddress { get; }

        // A device that the stack has no record of is named by its address.
        public string DeviceName { get; private set; }

        public bool Authenticated { get; private set; }

        public void Refresh()
        {
            if (!BluetoothRadio.IsSupported)
            {
                Authenticated = false;
                DeviceName = DeviceAddress.ToString("C");
            }
        }

        public ServiceRecord[] GetServiceRecords(Guid service)
        {
            if (!BluetoothRadio.IsSupported)
                throw new SocketException((int) SocketError.NetworkDown);
            return new ServiceRecord[0];
        }
    }

    public class BluetoothClient : IDisposable
    {
        public BluetoothClient()
        {
            if (!BluetoothRadio.IsSupported)
                throw new PlatformNotSupportedException("No supported Bluetooth protocol stack found.");
        }

        public BluetoothClient(BluetoothEndPoint localEndPoint)
            : this()
        {
        }

        public bool Connected => false;

        public void Connect(BluetoothEndPoint remoteEndPoint)
        {
            throw new SocketException((int) SocketError.NetworkDown);
        }

        public NetworkStream GetStream()
        {
            throw new InvalidOperationException("The client is not connected.");
        }

        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown)
        {
            // Every argument is ignored, including remembered, so devices already paired with the
            // computer are not listed either; 32feet.NET lists remembered devices when asked for
            // them.
            return new BluetoothDeviceInfo[0];
        }

        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown,
            bool discoverableOnly)
        {
            return new BluetoothDeviceInfo[0];
        }

        public void Close()
        {
        }

        public void Dispose()
        {
            Close();
        }
    }
}
