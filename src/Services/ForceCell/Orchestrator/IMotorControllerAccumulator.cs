/*
 * Holds the settable motor controller statistics source.
 */
using Galroza.Services.ForceCell.MotorController;

namespace Galroza.Services.ForceCell.Orchestrator
{
	public interface IMotorControllerAccumulator
	{
		IHardwareStats<MotorControllerReadResult> MocoStats { get; set; }
	}
}
