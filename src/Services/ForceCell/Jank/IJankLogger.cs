/*
 * Log buffer that can be flagged interesting, appended to, read whole and reset.
 */
namespace Galroza.Services.ForceCell.Jank
{
	public interface IJankLogger
	{
		void MarkInteresting();

		bool IsInteresting { get; }

		string Log { get; }
		void AddLog(string message);
		void ResetLog();

		bool Verbose { get; }
	}
}
