/*
 * Hardware stats contract fixed to force-cell read results.
 */
using Galroza.Services.ForceCell.Orchestrator;

namespace Galroza.Services.ForceCell.LoadCell
{
	public interface ILoadCellStats : IHardwareStats<ForceCellReadResult>
	{
	}
}
