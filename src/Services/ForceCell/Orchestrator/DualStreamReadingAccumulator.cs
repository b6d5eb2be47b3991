/*
 * Pairs a load cell stream with a motor controller stream and turns them into combined readings
 * for the exercise metrics. Each stats source raises NewReading, which stores the latest result,
 * updates the bindable properties and sets that stream's ready flag. Each source also raises
 * ReadyToTally, which sets the flag again and calls TallyIfReady. Once both flags are set and a
 * controller is present, the last force, the last position and the controller's speed are merged
 * into one ForceCellReadResult and sent to the metrics on the UI thread. Both flags are then
 * cleared.
 */
using Galroza.Services.ForceCell.Interfaces;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.Scx11;
using Galroza.Services.ForceCell.Statistics;
using System;

namespace Galroza.Services.ForceCell.Orchestrator
{
    /// <summary>
    /// Class that serves as the data store for a load test exercise given that two data streams exist (a MotorController along with another piece of hardware like an Alpha4 or 515 series).
    /// </summary>
    /// <remarks>This class can and will cause crashes and the sudden deaths of many brain cells if you take a hasty glance at it and attempt to use it. treat it carefully.</remarks>
    public class DualStreamReadingAccumulator : ILoadCellAccumulator, IMotorControllerAccumulator, IPositionSource, System.ComponentModel.INotifyPropertyChanged, IForceSource
    {
        private readonly IExerciseMetrics _stats;
        private readonly IMotorControllerState _mocoState;
        private readonly IUiThreadInvoker _uiThreadInvoker;
        private IHardwareStats<MotorControllerReadResult> _mocoStats;
        private IHardwareStats<ForceCellReadResult> _loadCellStats;
        private ForceCellReadResult _lastLoadCellResult;
        private MotorControllerReadResult _lastMocoResult;
        private bool _loadCellReady;
        private bool _mocoReady;
        private double _position;
        private double _force;
        private int _rawForce;

        public DualStreamReadingAccumulator(IExerciseMetrics stats, IMotorControllerState mocoState, IUiThreadInvoker uiThreadInvoker)
        {
            _stats = stats;
            _mocoState = mocoState;
            _uiThreadInvoker = uiThreadInvoker;
        }

        /// <summary>
        /// Null when either the state or its Device is null, and TallyIfReady then skips the tally.
        /// </summary>
        private IMotorController MotorController => _mocoState?.Device;

        /// <summary>
        /// The setter unsubscribes from the old source before subscribing to the new one, so
        /// assigning the same instance again leaves one subscription, and assigning null detaches.
        /// </summary>
        public IHardwareStats<MotorControllerReadResult> MocoStats
        {
            get => _mocoStats;
            set
            {
                RemoveMocoStatsListeners(_mocoStats);
                _mocoStats = value;
                AddMocoStatsListeners(_mocoStats);
            }
        }

        /// <summary>
        /// Write-only; it swaps event subscriptions the same way MocoStats does.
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
            if(loadCellStats == null)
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
            _loadCellReady = true;
            TallyIfReady();
        }

        private void TallyIfReady()
        {
            // Both streams must have reported since the last tally. Otherwise this call only
            // leaves its own flag set and waits for the other stream's ReadyToTally.
            if (_loadCellReady && _mocoReady && MotorController != null)
            {
                // Position goes from decimal to double, and the speed percentage is truncated by
                // the int cast, so 37.9 becomes 37. The device must implement IGetSetSpeed or the
                // cast throws.
                var fullReading = ForceCellReadResult.FromFullResult
                (
                    _lastLoadCellResult.ForceValue,
                    (double)_lastMocoResult.Position,
                    true,
                    (int)((IGetSetSpeed)MotorController).Speed.Percentage,
                    ""
                );
                // The reading is handed over before the tick, so the metrics hold the new force
                // when HandleTimerTick runs.
                _uiThreadInvoker.InvokeOnUiThread(() =>
                {
                    _stats.OnGotForce(fullReading);
                    _stats.HandleTimerTick();
                });
                // Clearing both flags makes the next tally wait for fresh reports from both
                // streams.
                _loadCellReady = false;
                _mocoReady = false;
            }
        }

        private void LoadCellStatsOnNewReading(object sender, ForceCellReadResult e)
        {
            _lastLoadCellResult = e;
            RawForce = _lastLoadCellResult.ForceValue;
            // The force is the distance from the tare in either direction, for example raw 1200
            // with tare 1500 gives 300.
            Force = Math.Abs(RawForce - _stats.TaredForce);
            _loadCellReady = true;
        }

        private void AddMocoStatsListeners(IHardwareStats<MotorControllerReadResult> mocoStats)
        {
            if(mocoStats != null)
            {
                mocoStats.NewReading += MocoStatsOnNewReading;
                mocoStats.ReadyToTally += MocoStatsOnReadyToTally;
            }
        }

        private void RemoveMocoStatsListeners(IHardwareStats<MotorControllerReadResult> mocoStats)
        {
            if (mocoStats != null)
            {
                mocoStats.NewReading -= MocoStatsOnNewReading;
                mocoStats.ReadyToTally -= MocoStatsOnReadyToTally;
            }
        }

        private void MocoStatsOnReadyToTally(object sender, EventArgs e)
        {
            _mocoReady = true;
            TallyIfReady();

        }

        private void MocoStatsOnNewReading(object sender, MotorControllerReadResult e)
        {
            _lastMocoResult = e;
            // Converted from decimal to double for binding. Setting the flag here means a later
            // ReadyToTally from either stream can complete the pair.
            Position = (double)_lastMocoResult.Position;
            _mocoReady = true;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each setter raises PropertyChanged on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public double Position
        {
            get => _position;
            private set
            {
                _position = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Position)));
            }
        }
        public double Force
        {
            get => _force;
            private set
            {
                _force = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Force)));
            }
        }
        public int RawForce
        {
            get => _rawForce;
            private set
            {
                _rawForce = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(RawForce)));
            }
        }
    }
}
