/*
 * Describes the connected, working state, and shows the latest diagnostics message from the motor
 * controller stats as its SubStatus.
 */
using System;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Util.Wpf.Extensions;

namespace Galroza.Services.ForceCell.MotorController.States
{
    public sealed class ReadyState : BaseState, IDisposable
    {
        public ReadyState(IHardwareStats<MotorControllerReadResult> mocoStats)
        {
            MocoStats = mocoStats;
            MocoStats.Diagnostics += MocoStatsOnDiagnostics;
            MainStatus = "Hardware is connected and operating properly";
            SubStatus = "";
        }

        private IHardwareStats<MotorControllerReadResult> MocoStats { get; }

        public override ConnectivityStatus Status { get; } = ConnectivityStatus.Connected;

        private void MocoStatsOnDiagnostics(object sender, DiagnosticsEventArgs e)
        {
            // SubStatus is set through the dispatcher rather than on the thread that raised
            // Diagnostics.
            new Action(() => { SubStatus = e.Message; }).RunOnDispatcherAsync(false);
        }

        /// <summary>
        /// Removes the Diagnostics handler, so the stats object stops updating this state once it
        /// is discarded.
        /// </summary>
        public void Dispose()
        {
            if(MocoStats != null)
            {
                MocoStats.Diagnostics -= MocoStatsOnDiagnostics;
            }
        }
    }
}
