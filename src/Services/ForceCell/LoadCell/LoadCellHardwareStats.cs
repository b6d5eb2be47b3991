/*
 * Wraps a force-cell reader so that each read also feeds listeners and timing statistics. Read
 * forwards to the reader, raises NewReading for each successful result, and once per twenty
 * successful reads measures the time since the previous checkpoint and raises Diagnostics. Dispose
 * disposes the wrapped reader, so this object owns it.
 */
using System;
using System.Threading;
using Galroza.Services.ForceCell.Orchestrator;

namespace Galroza.Services.ForceCell.LoadCell
{
    public class LoadCellHardwareStats : ILoadCellStats, IHardwareStats<ForceCellReadResult>, IDisposable
    {
        private readonly IForceCellReader _reader;
        private int _numIterations;
        private DateTime _previousIteration;

        private double _averageDelay;
        private int _totalDelays;
        private double _minDelay = double.MaxValue;
        private double _maxDelay = double.MinValue;

        public LoadCellHardwareStats(IForceCellReader reader)
        {
            _reader = reader;
        }

        public ForceCellReadResult Read(CancellationToken token)
        {
            var result = _reader.ReadForce(token);

            if (result.DidRead)
            {
                NewReading?.Invoke(this, result);

                // The counter is reset before the increment below, so the first checkpoint falls
                // on the 21st successful read and each later one 20 successful reads after that;
                // failed reads are not counted.
                if (_numIterations >= 20)
                {
                    _numIterations = 0;
                    var now = DateTime.Now;
                    // The first checkpoint only records its time, because _previousIteration still
                    // holds its default MinValue.
                    if (_previousIteration > DateTime.MinValue)
                    {
                        var diff = (now - _previousIteration).TotalMilliseconds;
                        // Keeps a running mean without storing samples: an average of 100 ms over
                        // 2 delays plus a new diff of 130 ms gives (200 + 130) / 3 = 110 ms.
                        _averageDelay = (_averageDelay * _totalDelays + diff) / (_totalDelays + 1);

                        _minDelay = Math.Min(_minDelay, diff);
                        _maxDelay = Math.Max(_maxDelay, diff);

                        ++_totalDelays;
                    }
                    _previousIteration = now;

                    Diagnostics?.Invoke(this, new DiagnosticsEventArgs(result.Diagnostics));
                }

                ++_numIterations;
            }

            return result;
        }

        public void Tally()
        {
            ReadyToTally?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<ForceCellReadResult> NewReading;
        public event EventHandler ReadyToTally;
        public event EventHandler<DiagnosticsEventArgs> Diagnostics;
        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
