/*
 * Adds a dead-man wait, taking a decimal amount, to killing the switch.
 */
namespace Galroza.Services.ForceCell.Scx11
{
	public interface IDeadManWait : IKillDeadManSwitch
	{
		void DeadManWait(decimal amountBeforeAdditionalTime);
	}
}
