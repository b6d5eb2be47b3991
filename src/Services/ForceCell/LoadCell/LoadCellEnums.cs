/*
 * ReadError lists read failures and ParseError lists parse failures, each with None as the zero
 * default.
 */
namespace Galroza.Services.ForceCell.LoadCell
{
	internal enum ReadError
	{
		None,
		HardwareNotReady,
		SingleReadTimedOut,
		PartialRead,
		NoDataAvailable,
		InvalidDataWasRead,
		ExceptionWhenReading
	}

	public enum ParseError
	{
		None,
		InvalidFormat
	}
}
