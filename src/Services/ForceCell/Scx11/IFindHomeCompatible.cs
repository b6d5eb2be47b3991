/*
 * Home finding operations: start with a state and a callback that receives a bool, run the
 * sequence, and CheckHomeFinding.
 */
using System;
using Galroza.Services.ForceCell.MotorController;

namespace Galroza.Services.ForceCell.Scx11
{
	public interface IFindHomeCompatible : IGetSetSpeed, ISequenceCompatible
	{
		void FindHome(IMotorControllerState state, Action<bool> callWhenFound);

		void RunHomeFindingSequence();

		void CheckHomeFinding();
	}
}
