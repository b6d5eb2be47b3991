/*
 * Four distinct values plus NotConnected; the other names are aliases sharing a value, so Ok and
 * Available both equal Connected, and NotConnected is 4.
 */
namespace Galroza.Services.ForceCell.HardwareStates
{
	public enum ConnectivityStatus
	{
		Connecting,
		Connected,
		ConnectedButWarning,
		ConnectionError,
		Available = Connected,
		Ok = Connected,
		Broken = ConnectedButWarning,
		Unable = Connecting,
		Uninitialized = Connecting,
		Unused = ConnectionError,
		ConnectError = ConnectionError,
		NotConnected
	}
}
