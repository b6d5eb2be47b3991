/*
 * Two kinds of Bluetooth device listing: paired or discoverable.
 */
namespace Galroza.Services.ForceCell.Bluetooth
{
	public enum BluetoothType
	{
		Paired,
		Discoverable
	}
}
