/*
 * Why load cell setup failed: nothing was read, or the value was out of range.
 */
namespace Galroza.Services.ForceCell.LoadCell.Connecting
{
	internal enum InitializationErrorType
	{
		NoDataRead,
		DataReturnedOutOfRange
	}
}
