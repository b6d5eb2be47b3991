/*
 * Observable view of the motor controller: readiness, whether it can move, alarm and
 * emergency-stop status, the retracted position, an RS-232 flag, and the device itself.
 */
using Galroza.Model;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.Scx11;
using System.ComponentModel;

namespace Galroza.Services.ForceCell.MotorController
{
	public interface IMotorControllerState : INotifyPropertyChanged
	{
		bool IsReady { get; }

		IMotorController Device { get; }

		bool CanMove { get; }

		bool IsAlarmRaised { get; }

		EstopStatus EstopStatus { get; }

		decimal RetractedPosition { get; }

		bool IsRs232 { get; }
	}
}
