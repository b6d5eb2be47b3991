using Galroza.Services.ForceCell.LoadCell;

namespace Galroza.Services.ForceCell.Orchestrator
{
	/// <summary>
	/// The encapsulating object needs to be reading from the motor controller orchestrator and the load cell orchestrator at once
	/// and do whatever it needs to do, like adding the attributes together and giving this out to an event
	/// </summary>
	public interface ILoadCellAccumulator
	{
		/// <summary>
		/// Write-only, so the accumulator receives the stats without exposing them again.
		/// </summary>
		IHardwareStats<ForceCellReadResult> LoadCellStats { set; }
	}
}
