/*
 * Runs discovery on the data-source state, then passes the identifiers it found to the state
 * machine's DiscoveredDevices.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.HardwareStates;

namespace Galroza.Services.ForceCell.MotorController.States
{
    public sealed class DiscoverDevicesState : BaseState
    {
        private readonly MotorControllerStateMachine _context;

        public DiscoverDevicesState(MotorControllerStateMachine context, DataSourceState sourceState)
        {
            SourceState = sourceState;
            _context = context;
            MainStatus = "Discovering the Motor";
            SubStatus = "Searching for Motor Controllers to connect to.";
        }

        /// <summary>
        /// Never assigned, so it reports the default ConnectivityStatus value.
        /// </summary>
        public override ConnectivityStatus Status { get; }

        public override async Task ApplyState()
        {
            await SourceState.PerformDiscovery(_context.OpsLogger);
            // The identifiers are copied into a new list, so the context receives its own list
            // rather than the source state's collection.
            var sourceIdentifiers = new List<string>();
            sourceIdentifiers.AddRange(SourceState.SourceIdentifiers);
            await _context.DiscoveredDevices(sourceIdentifiers);
        }

        private DataSourceState SourceState { get; }
    }
}
