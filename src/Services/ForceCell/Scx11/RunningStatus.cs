/*
 * Run state: not running, running, or in dead-man state.
 */
namespace Galroza.Services.ForceCell.Scx11
{
	public enum RunningStatus
	{
		NotRunning,
		Running,
		DeadmanState
	}
}
