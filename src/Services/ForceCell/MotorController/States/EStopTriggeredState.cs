/*
 * Describes the emergency-stop state as connected with a warning. Its text depends on whether the
 * stop is still engaged.
 */
using System.Threading.Tasks;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Util.Exceptions;

namespace Galroza.Services.ForceCell.MotorController.States
{
    public sealed class EstopTriggeredState : BaseState
    {
        public override ConnectivityStatus Status { get; } = ConnectivityStatus.ConnectedButWarning;

        public EstopTriggeredState(MotorControllerStateMachine context)
        {
            switch(context.EstopStatus)
            {
                // No button is added while the stop is engaged.
                case ForceCell.Model.EstopStatus.Engaged:
                    MainStatus = "**Emergency Stop Engaged**";
                    SubStatus = "Machine is moving to a safe position.\n\nDisengage emergency stop when you are ready to resume use.";
                    return;
                case ForceCell.Model.EstopStatus.Disengaged:
                    MainStatus = "**Emergency Stop Disengaged**";
                    SubStatus = "When you are ready to resume use, press the \"Reset\" button.";
                    // RESET runs ClearEmergencyStop inside Task.Run, and the returned task
                    // completes when that call does.
                    Buttons.Add(new ButtonDescription("RESET", () => Task.Run(() => { context.ClearEmergencyStop(); })));
                    return;

                // Any other E-stop status throws from the constructor, so this state exists only
                // while the stop is engaged or disengaged.
                default:
                    throw new ShouldNeverHappenException("Somehow in the E-STOP triggered state, but we're all clear!");
            }
        }
    }
}
