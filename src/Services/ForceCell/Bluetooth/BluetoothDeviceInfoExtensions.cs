/*
 * Extension methods on BluetoothDeviceInfo from the InTheHand library: a text description,
 * PIN-based pairing followed by a wait for the serial port service, and polling until the device
 * is no longer authenticated. PairBluetoothAndWaitForSerial drives the flow. PairBluetoothDevice
 * tries each PIN from GetPinsForDevice, pausing 5 seconds after every failed try.
 * WaitForSerialPortProfile then checks SupportsService every 5 seconds until the timeout runs out.
 * The outcome, and the time spent waiting for the serial service, goes into a PairResult. The
 * polling checks call Refresh before reading, so they see current device properties rather than
 * cached ones.
 */
using Galroza.Util;
using System;
using System.Threading;
using System.Threading.Tasks;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using static Galroza.Util.Retry;
using Galroza.Services.ForceCell.Logging;

namespace Galroza.Services.ForceCell.Bluetooth
{
	public static class BluetoothDeviceInfoExtensions
	{
		public static string Describe(this BluetoothDeviceInfo device)
		{
			return device.DeviceName + " (" + device.DeviceAddress.ToString("C") + ")";
		}

		/// <summary>
		/// Retries with NumTries 30 and a one-second RetryInterval, and succeeds once a refreshed
		/// device reports Authenticated as false.
		/// </summary>
		public static Task<bool> WaitUntilNoLongerAuthenticated(this BluetoothDeviceInfo device)
		{
			var waitUntilNoLongerAuthenticated = new RetryOptions
			{
				NumTries = 30,
				RetryInterval = TimeSpan.FromSeconds(1)
			};

			return Retry.UntilTrue(() =>
			{
				device.Refresh();
				return Task.FromResult(!device.Authenticated);
			}, waitUntilNoLongerAuthenticated, new CancellationToken());
		}

		public async static Task<PairResult> PairBluetoothAndWaitForSerial(this BluetoothDeviceInfo device, TimeSpan timeout, HardwareLogger opsLogger)
		{
			if (!await PairBluetoothDevice(device, opsLogger).ConfigureAwait(true)) return PairResult.PairFailedResult(device);

			// Only the serial wait is timed, so the pairing attempts and their delays are not
			// counted in TimeWaited.
			var startWait = DateTime.Now;
			var serialWorked = await WaitForSerialPortProfile(device, timeout).ConfigureAwait(true);
			var deltaWaitTime = DateTime.Now - startWait;

			return serialWorked
				? PairResult.PairWorkedResult(device, deltaWaitTime)
				: PairResult.PairWorkedNoPortYetResult(device, deltaWaitTime);
		}

		private async static Task<bool> WaitForSerialPortProfile(BluetoothDeviceInfo device, TimeSpan timeout)
		{
			var startTimer = DateTime.Now;
			var delta = DateTime.Now - startTimer;

			// The first check comes after the first 5-second delay, so a zero timeout returns
			// false without checking; a 12-second timeout checks at about 5, 10 and 15 seconds,
			// since the delta of 10 is still below 12. A null from SupportsService counts as not
			// found yet.
			while (delta < timeout)
			{
				await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(true);
				if (device.SupportsService(BluetoothService.SerialPort) == true) return true;

				delta = DateTime.Now - startTimer;
			}
			return false;
		}

		private async static Task<bool> PairBluetoothDevice(BluetoothDeviceInfo device, HardwareLogger opsLogger)
		{
			var deviceNumbers = GetPinsForDevice(device);
			foreach (var deviceNo in deviceNumbers)
			{
				opsLogger.PairAttemptBeginning(device, deviceNo);
				var result = BluetoothSecurity.PairRequest(device.DeviceAddress, deviceNo);
				if (result)
				{
					opsLogger.PairAttemptSuccess(device, deviceNo);
					return true;
				}
				opsLogger.PairAttemptFailed(device, deviceNo);
				// The delay also runs after the last PIN fails, before false is returned.
				await Task.Delay(5000).ConfigureAwait(true);
			}
			return false;
		}

		private static string[] GetPinsForDevice(BluetoothDeviceInfo device)
		{
			if (device.DeviceName == "ARXBLUE") return new[] { "0000" };
			if (device.DeviceName.StartsWith("GALROZA")) return new[] { "0000", "1234" };
			if (device.DeviceName.StartsWith("HC-")) return new[] { "1234", "0000" };
			// Any other name gets no PINs, so the loop never runs and pairing fails without a
			// request.
			return new string[0];
		}

		public static bool? SupportsService(this BluetoothDeviceInfo device, Guid serviceGuid)
		{
			try
			{
				device.Refresh();
				var x = device.GetServiceRecords(serviceGuid);
				return x.Length != 0;
			}
			catch (System.Net.Sockets.SocketException)
			{
				// Null lets callers tell a failed service query apart from a device that lacks the
				// service.
				return null;
			}
		}

		public static bool IsProbablyAnGalrozaDevice(this BluetoothDeviceInfo d)
		{
			return d.DeviceName.StartsWith("GALROZA") || d.DeviceName.StartsWith("HC-");
		}

		/// <summary>
		/// Previous to this non-Bluetooth Net devices will show device name as it's MAC Address
		/// </summary>
		/// <param name="d"></param>
		/// <returns></returns>
		public static bool IsReadyToPair(this BluetoothDeviceInfo d)
		{
			d.Refresh();
			// A name that still equals the formatted address counts as not ready.
			return d.DeviceName != d.DeviceAddress.ToString("C");
		}
	}
}
