/*
 * Single operation to kill the dead-man switch.
 */
namespace Galroza.Services.ForceCell.Scx11
{
	public interface IKillDeadManSwitch
	{
		void KillDeadManSwitch();
	}
}
