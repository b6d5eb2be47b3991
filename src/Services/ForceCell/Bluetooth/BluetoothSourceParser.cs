/*
 * Turns remembered-source strings that start with "Bluetooth:" into Bluetooth data sources. The
 * text after the first colon is parsed as a device address and resolved through the primary
 * radio's stack factory. CreateDataSource returns false with a null source for any other string.
 * IsSourceValid returns false only when Bluetooth is unsupported; otherwise it refreshes the
 * device and returns true.
 */
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.RememberedSource;
using Galroza.Util;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System;

namespace Galroza.Services.ForceCell.Bluetooth
{
	public class BluetoothSourceParser : RememberedSourceParserBase
	{
		public BluetoothSourceParser(Func<string, (HardwarePiece, HardwareFormat)> parserFunc) : base(parserFunc)
		{
		}

		private static BluetoothAddress ParseDeviceArgument(string devicePart)
		{
			// Takes the second colon-separated piece, so "Bluetooth:X" yields X; a string with no
			// colon throws IndexOutOfRangeException.
			var deviceGuid = devicePart.Split(':')[1];
			var bAddress = BluetoothAddress.Parse(deviceGuid);
			return bAddress;
		}

		public static (bool, IDataReadWriteSource) CreateDataSource(string deviceArgument)
		{
			var ans = IsRemembered(deviceArgument)
				? (true, new BluetoothDataSource(CreateBluetoothDeviceInfoFromAddress(deviceArgument)))
				: (false, (BluetoothDataSource)null);
			return (ans.Item1, ans.Item2);
		}

		private static BluetoothDeviceInfo CreateBluetoothDeviceInfoFromAddress(string devicePart)
		{
			var deviceAddress = ParseDeviceArgument(devicePart);
			var ans = BluetoothRadio.PrimaryRadio
				.StackFactory.CreateBluetoothDeviceInfo(deviceAddress);
			return ans;
		}


		public static bool IsRemembered(string rememberedDeviceName)
		{
			return rememberedDeviceName.StartsWith("Bluetooth:");
		}

		public override bool IsSourceValid(string rememberedSource)
		{
			if (!BluetoothRadio.IsSupported) return false;
			var rememberedBluetooth = CreateBluetoothDeviceInfoFromAddress(GetDeviceIdentifierPart(rememberedSource));
			rememberedBluetooth.Refresh();
			return true;
		}
	}
}
