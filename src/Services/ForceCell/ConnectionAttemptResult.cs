/*
 * Outcome of a connection attempt: could not open, initialization failed, or working.
 */
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Services.ForceCell.Bluetooth;
using Galroza.Services.ForceCell.Jank;

namespace Galroza.Services.ForceCell
{
	public enum ConnectivityAttemptStatus
	{
		CouldNotOpen,
		InitializationFailed,
		Working
	}
}
