/*
 * Move operations: GuaranteedMove awaits a bool for a move to a position at a given speed, with an
 * optional pause afterwards. There is also a setter for the dead-man wait time.
 */
using Galroza.Model;
using Galroza.Services.ForceCell.MotorController;
using System.Threading.Tasks;

namespace Galroza.Services.ForceCell.Scx11
{
	public interface IGuaranteedMoveCompatible : IGetSetSpeed, ISequenceCompatible, ISetIndexedPosition, IKillDeadManSwitch
	{
		Task<bool> GuaranteedMove(IMotorControllerState state, decimal position, MovementSpeed speed, decimal? pauseTimeAfter = null);

		void SetDeadManWaitTime(decimal amountBeforeAdditionalTime);
	}
}
