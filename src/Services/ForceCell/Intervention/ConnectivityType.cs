/*
 * Whether a connection is a first-time one or to a known device.
 */
namespace Galroza.Services.ForceCell.Intervention
{
	internal enum ConnectivityType
	{
		FirstTime,
		KnownDevice
	}
}
