/*
 * Exposes the normal and debug log text as strings.
 */
namespace Galroza.Services.ForceCell
{
	public interface ILogsRetrievable
	{
		string GetLogs();

		string GetDebugLogs();
	}
}
