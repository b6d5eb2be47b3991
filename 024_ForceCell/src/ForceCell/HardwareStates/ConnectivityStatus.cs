namespace Galroza.Services.ForceCell.HardwareStates
{
	public enum ConnectivityStatus
	{
		Connecting,
		Connected,
		ConnectedButWarning,
		ConnectionError
	}
}
