/*
 * Placeholder state showing an initialising message; Status is never assigned, so it reports the
 * enum's default value.
 */
namespace Galroza.Services.ForceCell.HardwareStates
{
    public sealed class EmptyState : BaseState
    {
        public EmptyState()
        {
            MainStatus = "Status: Intializing";
        }

        public override ConnectivityStatus Status { get; }
    }
}
