/*
 * Kind of device link: DevModeRng, Bluetooth or wired USB.
 */
namespace Galroza.Services.ForceCell
{
	public enum DeviceType
	{
		DevModeRng,
		Bluetooth,
		WiredUsb
	}
}
