using System;
using Galroza.Services.ForceCell.HardwareStates;

namespace Galroza.Services.ForceCell.LoadCell.States
{
    /// <summary>
    /// This state governs the idle state of a load cell.  This is what a load cell should be in if the operator isn't working on a weld.
    /// </summary>
    public sealed class ReadyState : BaseState, IDisposable
    {
        /// <summary>
        /// Reports Connected for as long as this state is current.
        /// </summary>
        public override ConnectivityStatus Status { get; } = ConnectivityStatus.Connected;

        public ReadyState()
        {
            MainStatus = "Hardware is connected and operating properly";
        }
        /// <summary>
        /// ReadyState holds no resources, so Dispose has nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
