/*
 * Forwards load cell readings to the exercise metrics when no motor controller is attached. Each
 * NewReading goes straight to OnGotForce on the thread that raised it. Each ReadyToTally is sent
 * to the UI thread as HandleTimerTick. Unlike the dual-stream accumulator, it keeps no ready
 * flags, so every tally request produces a tick.
 */
using Galroza.Services.ForceCell.Interfaces;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.Statistics;
using System;

namespace Galroza.Services.ForceCell.Orchestrator
{
    /// <summary>
    /// Provides the basic ways to access the data that comes back from a load cell, where no motorcontroller is present.
    /// </summary>
    public class SingleStreamReadingAccumulator : ILoadCellAccumulator
    {
        private readonly IExerciseMetrics _stats;
        private readonly IUiThreadInvoker _uiThreadInvoker;
        private IHardwareStats<ForceCellReadResult> _loadCellStats;
        private ForceCellReadResult _lastLoadCellResult;

        public SingleStreamReadingAccumulator(IExerciseMetrics stats, IUiThreadInvoker uiThreadInvoker)
        {
            _stats = stats;
            _uiThreadInvoker = uiThreadInvoker;
        }

        /// <summary>
        /// The setter unsubscribes from the previous source before subscribing to the new one, and
        /// null simply detaches.
        /// </summary>
        public IHardwareStats<ForceCellReadResult> LoadCellStats
        {
            set
            {
                RemoveLoadCellStatsListeners(_loadCellStats);
                _loadCellStats = value;
                AddLoadCellStatsListeners(_loadCellStats);
            }
        }

        private void AddLoadCellStatsListeners(IHardwareStats<ForceCellReadResult> loadCellStats)
        {
            if (loadCellStats == null)
            {
                return;
            }

            loadCellStats.NewReading += LoadCellStatsOnNewReading;
            loadCellStats.ReadyToTally += LoadCellStatsOnReadyToTally;
        }

        private void RemoveLoadCellStatsListeners(IHardwareStats<ForceCellReadResult> loadCellStats)
        {
            if (loadCellStats == null)
            {
                return;
            }

            loadCellStats.NewReading -= LoadCellStatsOnNewReading;
            loadCellStats.ReadyToTally -= LoadCellStatsOnReadyToTally;
        }

        private void LoadCellStatsOnReadyToTally(object sender, EventArgs e)
        {
            Tally();
        }

        private void Tally()
        {
            // Only the tick is sent to the UI thread. Readings reach the metrics directly in
            // LoadCellStatsOnNewReading.
            _uiThreadInvoker.InvokeOnUiThread(() =>
            {
                _stats.HandleTimerTick();
            });
        }

        private void LoadCellStatsOnNewReading(object sender, ForceCellReadResult e)
        {
            // Runs on the caller's thread, not through the UI invoker.
            _lastLoadCellResult = e;
            _stats.OnGotForce(_lastLoadCellResult);
        }
    }
}
