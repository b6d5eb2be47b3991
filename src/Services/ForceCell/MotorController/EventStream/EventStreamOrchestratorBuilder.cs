/*
 * Factory delegate that builds an orchestrator from a motor controller and the control and input
 * sides of an event-stream accumulator.
 */
using Galroza.Services.ForceCell.Scx11;

namespace Galroza.Services.ForceCell.MotorController.EventStream
{
	public delegate IEventStreamOrchestrator EventStreamOrchestratorBuilder(IMotorController motorController, IEventStreamAccumulatorControl streamControl, IEventStreamAccumulatorInput streamInput);
}
