/*
 * Common read outcome: whether data was read, whether there was a hardware error, and diagnostics
 * text.
 */
namespace Galroza.Services.ForceCell.Orchestrator
{
	public interface IReadResult
	{
		bool DidRead { get; }
		bool HardwareError { get; }
		string Diagnostics { get; }
	}
}
