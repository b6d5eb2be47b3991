/*
 * Factory delegate that turns a read-write data source and a logger into a device-communication
 * object, covariant in its result type.
 */
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Jank;

namespace Galroza.Services.ForceCell
{
	public delegate TDeviceCommunication HardwareConnectorBuilder<out TDeviceCommunication>(IDataReadWriteSource dataReader, IJankLogger logger);
}
