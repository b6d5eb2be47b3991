using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Services.ForceCell.Scx11;
using System;
using System.Threading;

namespace Galroza.Services.ForceCell.MotorController
{

    /// <summary>
    /// An implementation of a readable SCX-11 Hardware object that the orchestrateor can run in conjunction with a load cell.
    /// </summary>
    public class MotorControllerHardwareStats : IHardwareStats<MotorControllerReadResult>, IDisposable
    {
        /// <summary>
        /// Ticks the remote connection watchdog timer and deadman count. for safety reasons, you have to do both within a second, so 20 execs is pretty safe from a performance and security standpoint.
        /// </summary>

        private int _numIterations;
        private DateTime _previousIteration;
        private double _averageDelay;
        private int _totalDelays;
        private IMotorController MotorController { get; }
        private double _minDelay = double.MaxValue;
        private double _maxDelay = double.MinValue;

        /// <summary>
        /// Subscribes to the controller's debug data on construction; Dispose must be called to
        /// detach it again.
        /// </summary>
        public MotorControllerHardwareStats(IMotorController motorController)
        {
            MotorController = motorController;
            MotorController.DebugData += MotorControllerOnDebugData;
        }

        private void MotorControllerOnDebugData(object sender, DebugDataEventArgs e)
        {
            DispatchDiagnosticsEvent();
        }


        /// <summary>
        /// handy helper for anyone that cared about what the motor controller reported as diagnostic data. throw it up the line.
        /// </summary>
        private void DispatchDiagnosticsEvent()
        {
            // The cast requires the controller to also implement ILogsRetrievable, otherwise it
            // throws InvalidCastException.
            Diagnostics?.Invoke(this, new DiagnosticsEventArgs(((ILogsRetrievable)MotorController).GetDebugLogs()));
        }

        public MotorControllerReadResult Read(CancellationToken token)
        {
            // A cancelled read returns early, so it neither counts toward the 20-read cycle nor
            // queries the position.
            if (token.IsCancellationRequested)
            {
                return MotorControllerReadResult.FromCancellation();
            }
			
			// Every 20th read ticks the remote deadman timer and checks alarm and emergency stop.
			// While AlarmStatus is true the block is skipped and the counter keeps climbing, so it
			// runs on the first read after the alarm clears.
			if (_numIterations >= 20 && !MotorController.AlarmStatus)
			{
			    _numIterations = 0;
			    var now = DateTime.Now;
			    // The first pass only records a timestamp, since there is no earlier tick to
			    // measure a delay from.
			    if (_previousIteration > DateTime.MinValue)
			    {
			        var delay = (now - _previousIteration).TotalMilliseconds;
			        // Running mean without storing samples: average 100 ms over 3 delays plus a
			        // new 140 ms gives (300 + 140) / 4 = 110 ms.
			        _averageDelay = (_averageDelay * _totalDelays + delay) / (_totalDelays + 1);
			        _minDelay = Math.Min(_minDelay, delay);
			        _maxDelay = Math.Max(_maxDelay, delay);
			        _totalDelays++;
			    }
			    _previousIteration = now;
			    MotorController.IncreaseRemoteDeadmanTimer();
			    MotorController.CheckForAlarm();
			    MotorController.CheckEmergencyStop();
			}
			
            // Counted on every read that was not cancelled, whether or not the position read
            // succeeds.
            _numIterations++;


            var reading = MotorControllerReadResult.FromCallResult(MotorController.GetPosition());

            // Only successful reads reach NewReading listeners; failed reads are just returned to
            // the caller.
            if (reading.DidRead)
            {
                NewReading?.Invoke(this, reading);
            }

            return reading;
        }

        public void Tally()
        {
            ReadyToTally?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<MotorControllerReadResult> NewReading;
        public event EventHandler ReadyToTally;
        public event EventHandler<DiagnosticsEventArgs> Diagnostics;

        public void Dispose()
        {
            MotorController.DebugData -= MotorControllerOnDebugData;
        }
    }
}
