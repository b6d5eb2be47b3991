/*
 * Defines a motor-controller state that reports a connection error and sets its status text from
 * the context's alarm reason, which must already name an alarm.
 */
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Services.ForceCell.Scx11;
using Galroza.Util.Exceptions;

namespace Galroza.Services.ForceCell.MotorController.States
{
    public sealed class AlarmRaisedState : BaseState
    {
        public override ConnectivityStatus Status { get; } = ConnectivityStatus.ConnectionError;

        public AlarmRaisedState(MotorControllerStateMachine context)
        {
            // Each listed alarm reason, Unknown included, gets the same message; NoAlarm and any
            // unlisted value throw, so the context must set AlarmReason before this state is
            // constructed.
            switch(context.AlarmReason)
            {
                case AlarmReason.EStop:
                case AlarmReason.ExceededTensionSafetyThreshold:
                case AlarmReason.ExceededCurrentSafetyThreshold:
                case AlarmReason.Unknown:
                    MainStatus = "Status: Alarm Raised on Motor";
                    SubStatus = "Please contact GALROZA support at helpdesk@vendor.example to resolve this issue.";
                    break;
                case AlarmReason.NoAlarm:
                default:
                    throw new ShouldNeverHappenException("Somehow in alarm state with no alarm set.  HOW?!");
            }
        }
    }
}
