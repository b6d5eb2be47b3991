/*
 * Creates a read-write data source from a device identifier string.
 */
using Galroza.Services.ForceCell.DataSource;

namespace Galroza.Services.ForceCell.RememberedSource
{
	public interface IDataSourceParser
	{
		IDataReadWriteSource CreateDataSource(string deviceIdentifier);
	}
}
