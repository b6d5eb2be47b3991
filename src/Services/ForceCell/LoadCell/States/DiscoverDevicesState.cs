using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.HardwareStates;

namespace Galroza.Services.ForceCell.LoadCell.States
{
    /// <summary>
    /// This state governs that work that a LoadCellStateMachine has to do to find devices that the hardware can connect to.
    /// This state works with the <see cref="DataSourceState"/> class.  This class is required to find the connections to this system.
    /// </summary>
    public sealed class DiscoverDevicesState : BaseState
    {
        private readonly Func<IReadOnlyCollection<string>, Task> _finishedAction;
        private DataSourceState SourceState { get; }

        public DiscoverDevicesState(Func<IReadOnlyCollection<string>, Task> finishedAction, DataSourceState sourceState)
        {
            SourceState = sourceState;
            _finishedAction = finishedAction;

            MainStatus = "Discovering GALROZA Hardware";
            SubStatus = "Searching for GALROZA Hardware devices to connect to.";
        }

        public override ConnectivityStatus Status { get; }

        /// <summary>
        /// Source identifiers are read when the state is applied, not when it is constructed. The
        /// returned task is the callback's own, so applying the state finishes only when the
        /// callback does.
        /// </summary>
        public override Task ApplyState()
        {
            return _finishedAction.Invoke(SourceState.SourceIdentifiers);
        }
    }
}
