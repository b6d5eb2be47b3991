/*
 * Whether a source exists, is free, or which hardware piece holds it.
 */
namespace Galroza.Services.ForceCell.DataSource
{
	public enum DataSourceStatus
	{
		DoesNotExist,
		AvailableToTry,
		InUseByLoadCell,
		InUseByMotorController
	}
}
