/*
 * Describes the connected-with-warning state in which the home position still has to be set,
 * offering a button that starts home finding.
 */
using System.Threading.Tasks;
using Galroza.Services.ForceCell.HardwareStates;

namespace Galroza.Services.ForceCell.MotorController.States
{
    public sealed class HomeFindingState : BaseState
    {
        private readonly MotorControllerStateMachine _context;

        public override ConnectivityStatus Status { get; } = ConnectivityStatus.ConnectedButWarning;

        public HomeFindingState(MotorControllerStateMachine context)
        {
            _context = context;
            // The action replaces the status text, removes the button from this state's list, and
            // runs FindHome inside Task.Run. The lambda reads HomeFindingButton only when invoked,
            // by which time the property has been set.
            HomeFindingButton = new ButtonDescription("Setup Home Position", () =>
            {
                MainStatus = "Home Finding in Progress";
                SubStatus = "Don't touch anything until the home finding process is done.";
                Buttons.Remove(HomeFindingButton);
                return Task.Run(() => _context.FindHome());
            });
            MainStatus = "Time to set up the Home Position";
            SubStatus = "Before you can safely move the machine, you need to setup the home position.";
            UpdateHomeFindingButton();
        }

        private ButtonDescription HomeFindingButton { get; }

        private void UpdateHomeFindingButton()
        {
            // The button is added only when home is not yet found, and never twice.
            if(!_context.IsHomeFound)
            {
                if(!Buttons.Contains(HomeFindingButton))
                {
                    Buttons.Add(HomeFindingButton);
                }
            }
        }
    }
}
