/*
 * Decides which device identifiers to return, using a fast search of paired Bluetooth devices and
 * serial ports and, when that looks insufficient, a slower discoverable-Bluetooth scan. The fast
 * result is returned at once if it counts as found, if it contains any remembered id, or if any
 * remembered id contains "Serial". Otherwise up to three discoverable scans run three seconds
 * apart. Their hits are returned with the fast results appended; if they find nothing, the fast
 * results are returned alone and may be empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.Bluetooth;
using Galroza.Services.ForceCell.SerialPort;
using InTheHand.Net.Bluetooth;

namespace Galroza.Services.ForceCell.DataSource
{
	public static class DualTypeDiscovery
	{
		public static async Task<List<string>> DiscoverDevices(List<string> rememberedSources)
		{
			var (readersFound, immediateSources) = await SearchForImmediateDevices();

			if (readersFound || DiscoveredDeviceCorrelatesToARemembered(rememberedSources, immediateSources) || RememberedContainsSerial(rememberedSources))
			{
				return immediateSources;
			}

			var (readersFoundSecondary, moreDelayedSources) = await SearchForLongerDiscoveryTimeDevices();

			if (readersFoundSecondary)
			{
				if (immediateSources.Count > 0)
				{
					moreDelayedSources.AddRange(immediateSources);
				}

				return moreDelayedSources;
			}

			if (immediateSources.Count > 0)
			{
				return immediateSources;
			}

			return new List<string>();
		}

		private static async Task<(bool readersFound, List<string> allReaders)> SearchForImmediateDevices()
		{
			var serialPortTask = SerialPortDeviceDiscovery.DiscoverDevices();

			var allReaders = new List<string>();
			var pairedBluetoothTask = BluetoothDeviceDiscovery.DiscoverDevices(BluetoothType.Paired);

			var discoveryTasks = new[]
			{
				pairedBluetoothTask, serialPortTask
			};


			await Task.WhenAll(discoveryTasks);

			foreach (var discoveryTask in discoveryTasks)
			{
				allReaders.AddRange(discoveryTask.Result);
			}

			// With a radio, only paired Bluetooth hits count as found; without one, any hit
			// counts. For example, a machine with a radio, no paired devices and two serial ports
			// gives false, so the slower scan may run.
			var readersFound = ((BluetoothRadio.IsSupported && pairedBluetoothTask.Result.Length > 0) ||
								(!BluetoothRadio.IsSupported && allReaders.Count > 0));
			return (readersFound, allReaders);
		}

		private static async Task<(bool readersFound, List<string> allReaders)> SearchForLongerDiscoveryTimeDevices()
		{
			var allReaders = new List<string>();

			int attempts = 0;
			// In the worst case this makes three scans with two 3-second waits between them; the
			// loop stops at the first scan that finds anything.
			while (attempts < 3)
			{
				var found = await BluetoothDeviceDiscovery.DiscoverDevices(BluetoothType.Discoverable);

				if (found.Length > 0)
				{
					allReaders.AddRange(found);
					break;
				}

				attempts++;

				if (attempts < 3)
				{
					await Task.Delay(TimeSpan.FromSeconds(3));
				}
			}

			var readersFound = allReaders.Count > 0;
			return (readersFound, allReaders);
		}

		internal static bool RememberedContainsSerial(List<string> remembered)
		{
			var anySerialRememberedReaders = remembered.Any(s => s.Contains("Serial"));
			return anySerialRememberedReaders;
		}

		internal static bool DiscoveredDeviceCorrelatesToARemembered(List<string> remembered, List<string> immediate)
		{
			// Matching uses whole-string equality, so a remembered entry with a '|' suffix will
			// not equal the bare identifier that discovery returns.
			return remembered.Any(immediate.Contains);
		}
	}
}
