/*
 * Motor problem kinds; NeverHominginOrZeroing shares the value of NeedsHomeFinding.
 */
namespace Galroza.Services.ForceCell.MotorController
{
	public enum MotorProblem
	{
		None,
		NotInitialized,
		AlarmRaised,
		EstopTriggered,
		NeedsHomeFinding,
		HomeFindingError,
		NeverHominginOrZeroing = NeedsHomeFinding
	}
}
