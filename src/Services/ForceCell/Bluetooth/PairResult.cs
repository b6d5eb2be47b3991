/*
 * Outcome of a pairing attempt, with private setters filled by three factories. A failed result
 * has nothing set and a zero wait. The other two both mark pairing as worked, and they differ only
 * in HasSerialPort. Those two also carry the time spent waiting for the serial service.
 */
using InTheHand.Net.Sockets;
using System;

namespace Galroza.Services.ForceCell.Bluetooth
{
	public class PairResult
	{
		public bool PairWorked { get; private set; }

		public bool HasSerialPort { get; private set; }

		public TimeSpan TimeWaited { get; private set; }

		public BluetoothDeviceInfo Device { get; private set; }

		public static PairResult PairFailedResult(BluetoothDeviceInfo device) => new PairResult
		{ PairWorked = false, HasSerialPort = false, TimeWaited = new TimeSpan(), Device = device };

		public static PairResult PairWorkedResult(BluetoothDeviceInfo device, TimeSpan amountWaited) => new PairResult
		{ PairWorked = true, Device = device, HasSerialPort = true, TimeWaited = amountWaited };

		public static PairResult PairWorkedNoPortYetResult(BluetoothDeviceInfo device, TimeSpan amountWaited) => new PairResult
		{ PairWorked = true, TimeWaited = amountWaited, Device = device, HasSerialPort = false };
	}
}
