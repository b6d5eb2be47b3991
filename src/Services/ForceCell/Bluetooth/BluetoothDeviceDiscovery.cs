/*
 * Finds paired or discoverable Bluetooth devices and turns those that pass the device filter into
 * data-source identifiers. FindBluetoothDevices returns an empty array when no radio is supported
 * or the type is unrecognised; otherwise it runs the blocking inquiry on a thread-pool task.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace Galroza.Services.ForceCell.Bluetooth
{
	public static class BluetoothDeviceDiscovery
	{
		public static async Task<string[]> DiscoverDevices(BluetoothType typeToDiscover)
		{
			var devices = await FindBluetoothDevices(typeToDiscover).ConfigureAwait(continueOnCapturedContext: true);
			// Identifiers are built with BuildIdentifier, so they match the SourceIdentifier that
			// the created source will report.
			return devices
				.Where(info => info.IsProbablyAnGalrozaDevice())
				.Select(BluetoothDataSource.BuildIdentifier)
				.ToArray();
		}

		public static async Task<BluetoothDeviceInfo[]> FindBluetoothDevices(BluetoothType deviceType)
		{
			if (!BluetoothRadio.IsSupported)
			{
				return new BluetoothDeviceInfo[0];
			}

			var searchingClient = new BluetoothClient(new BluetoothEndPoint(BluetoothRadio.PrimaryRadio.LocalAddress,
				BluetoothService.SerialPort));

			switch (deviceType)
			{
				// Only discoverable devices are asked for; authenticated and remembered devices
				// are excluded from this scan.
				case BluetoothType.Discoverable:
					return await Task.Run(
							() => searchingClient.DiscoverDevices(maxDevices: 255, authenticated: false, remembered: false, unknown: false,
								discoverableOnly: true))
						.ConfigureAwait(continueOnCapturedContext: true);
				case BluetoothType.Paired:
					return await Task.Run(
							() => searchingClient.DiscoverDevices(maxDevices: 255, authenticated: true, remembered: true, unknown: false))
						.ConfigureAwait(continueOnCapturedContext: true);
				default:
					return new BluetoothDeviceInfo[0];
			}
		}
	}
}
