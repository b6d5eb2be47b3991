/*
 * Turns a stream of force readings into live exercise statistics for data binding. OnGotForce
 * stores each reading and applies the tare. HandleTimerTick samples the latest reading while
 * accumulating, updating peak force, integrated output and intensity, and appends one point to
 * each of two graph collections. StartAccumulating resets everything, records an initial point and
 * turns sampling on, and StopAccumulating only turns it off. Sampling, reset and diagnostics lock
 * on this instance, so they do not interleave.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using Galroza.Data.GraphTypes;
using Galroza.Util;
using Galroza.Services.ForceCell.LoadCell;

namespace Galroza.Services.ForceCell.Statistics
{
    public class ExerciseMetrics : BindableBase, IExerciseMetrics
    {
        public ExerciseMetrics()
        {
            _active = false;
            TaredForce = 0;
            GraphModeData = new AsyncObservableCollection<GraphModeDataPoint>();
            TimeSpanData = new AsyncObservableCollection<TimeSpanDataPoint>();
        }

        private ObservableCollection<GraphModeDataPoint> _graphModeData;
        private ObservableCollection<TimeSpanDataPoint> _timeSpanData;

        private readonly StringBuilder _diagnosticMessageBuilder = new StringBuilder(500);

        public ObservableCollection<GraphModeDataPoint> GraphModeData
        {
            get => _graphModeData;
            private set
            {
                _graphModeData = value;
                NotifyPropertyChanged(nameof(GraphModeData));
            }
        }

        public ObservableCollection<TimeSpanDataPoint> TimeSpanData
        {
            get => _timeSpanData;
            private set
            {
                _timeSpanData = value;
                NotifyPropertyChanged(nameof(TimeSpanData));
            }
        }

        /// <summary>
        /// Timer ticks are ignored while not accumulating, so readings keep arriving but nothing is
        /// recorded.
        /// </summary>
        public void HandleTimerTick()
        {
            if (!Active) return;

            lock (this)
            {
                UpdateProperties();
            }
        }

        private TimeSpanDataPoint _previousPoint;
        private void UpdateProperties()
        {

            // The lock is re-entrant, so calling this method from inside HandleTimerTick's lock is
            // allowed.
            lock (this)
            {

                Max = Math.Max(Force, _max);

                var currentTime = DateTime.Now;
                // The first sample after a reset fixes StartTime, so its elapsed time is zero and
                // it adds no output.
                if (_sampleCount == 0) StartTime = currentTime;
                var elapsedTime = currentTime - StartTime;

                // This is the time since the previous sample, because LatestTimeSpan still holds
                // that sample's elapsed time.
                var elapsedSeconds = (elapsedTime - LatestTimeSpan).TotalSeconds;

                // Output is force integrated over time using the current force. For example, a
                // force of 100 held for 0.5 s adds 50.
                RawOutput += Force * elapsedSeconds;

                // ElapsedSeconds reads LatestTimeSpan, which has not been updated yet for this
                // sample, so the divisor is the previous sample's elapsed time.
                Intensity = ElapsedSeconds > 0 ? RawOutput / ElapsedSeconds : 0;

                LatestTimeSpan = elapsedTime;

                NotifyPropertyChanged(nameof(ElapsedSeconds));

                _sampleCount++;
                // GraphModeData is stamped with wall-clock time, while TimeSpanData is stamped
                // with time since StartTime.
                var p = new GraphModeDataPoint { Time = currentTime, Value = Force, RawValue = RawForce, HasRawValue = true, 
                    TaredValue = TaredForce, HasTaredValue = true};
                var t = new TimeSpanDataPoint
                    {Time = LatestTimeSpan, Value = Force, RawValue = RawForce, HasRawValue = true, TaredValue = TaredForce, HasTaredValue = true};

                if (HasEncoderPosition)
                {
                    p.EncoderValue = EncoderPosition;
                    p.HasEncoder = true;
                    t.EncoderValue = EncoderPosition;
                    t.HasEncoder = true;
                    // Direction needs two encoder samples. The first point after a reset takes
                    // DefaultDirection, and later points are compared with the previous point.
                    t.Direction = _previousPoint.IsDefault() ? DefaultDirection : TimeSpanDataPointCollectionExtensions.DetermineDirection(t, _previousPoint, PositiveIsConcentric);
                }

                if (HasSpeed)
                {
                    p.SpeedValue = Speed;
                    p.HasSpeed = true;
                    t.SpeedValue = Speed;
                    t.HasSpeed = true;                
                }

                // The previous point is updated even when there is no encoder value.
                _previousPoint = t;
                GraphModeData.Add(p);
                TimeSpanData.Add(t);
            }
        }

        public bool PositiveIsConcentric { private get; set; }
        
        public Direction DefaultDirection { private get; set; }

        public void OnGotForce(ForceCellReadResult forceCellReadResult)
        {
            // Failed reads are dropped, so Force and the tare base keep their last good values.
            if (!forceCellReadResult.DidRead) return;
            CurrentReading = forceCellReadResult;
            RawForce = forceCellReadResult.ForceValue;
            // Force is the magnitude of the distance from the tare point. For example, a raw value
            // of 80 with a tare of 100 gives 20.
            Force = Math.Abs(RawForce - TaredForce);

            if (Active)
            {
                // Only reads that arrive while accumulating count toward ReadingsPerSecond.
                _rawNumForceReads++;
                NotifyPropertyChanged(nameof(ReadingsPerSecond));
            }
        }

        public ForceCellReadResult CurrentReading
        {
            get => _currentReading;
            private set
            {
                _currentReading = value;
                NotifyPropertyChanged(nameof(CurrentReading));
                // Speed and the encoder properties are computed from CurrentReading, so their
                // notifications must be raised here.
                NotifyPropertyChanged(nameof(Speed));
                NotifyPropertyChanged(nameof(HasSpeed));
                NotifyPropertyChanged(nameof(EncoderPosition));
                NotifyPropertyChanged(nameof(HasEncoderPosition));
            }
        }

        private int _taredForce;
        public int TaredForce
        {
            get => _taredForce;
            private set
            {
                _taredForce = value;
                NotifyPropertyChanged(nameof(TaredForce));
            }
        }

        public void Tare()
        {
            // Only the tare base changes here. Force is recomputed at the next successful reading.
            TaredForce = RawForce;
        }

        private int _rawForce;

        public int RawForce
        {
            get => _rawForce;
            private set
            {
                _rawForce = value;
                NotifyPropertyChanged(nameof(RawForce));
            }
        }

        private bool _active;
        public bool Active
        {
            get => _active;
            private set
            {
                _active = value;
                NotifyPropertyChanged(nameof(Active));
            }
        }

        private double _max;

        private double _force;
        private double _intensity;
        private double _output;
        private int _sampleCount;

        public double Intensity
        {
            get => _intensity;
            private set
            {
                // Changes smaller than 0.001 are discarded, so tiny fluctuations raise no change
                // notification.
                if (DoubleUtil.IsWithinTolerance(_intensity, value, 0.001)) return;
                _intensity = value;
                NotifyPropertyChanged(nameof(Intensity));
            }
        }

        public double RawOutput
        {
            get => _output;
            private set
            {
                _output = value;
                NotifyPropertyChanged(nameof(RawOutput));
            }
        }

        public double Force
        {
            get => _force;
            private set
            {
                // The value is rounded to a whole number before it is stored.
                _force = Convert.ToInt32(value);
                NotifyPropertyChanged(nameof(Force));
            }
        }

        public double Max
        {
            get => _max;
            private set
            {
                if (DoubleUtil.IsWithinTolerance(_max, value, 0.001)) return;
                _max = value;
                NotifyPropertyChanged(nameof(Max));
            }
        }

        private int _rawNumForceReads;

        public double EncoderPosition => CurrentReading.EncoderValue;
        public bool HasEncoderPosition => CurrentReading.HasEncoder;

        public int Speed => CurrentReading.SpeedValue;
        public bool HasSpeed => CurrentReading.HasSpeed;

        public void ResetStatistics()
        {
            lock (this)
            {
                // These are backing-field writes, so no change notifications fire for them. Tare,
                // raw force and StartTime are kept.
                _max = 0;
                _intensity = 0;
                _output = 0;
                _sampleCount = 0;
                _latestTimeSpan = TimeSpan.FromTicks(0);
                GraphModeData.Clear();
                TimeSpanData.Clear();

                // Clearing the previous point makes the next encoder sample take DefaultDirection.
                _previousPoint = default;
            }
        }

        public void StopAccumulating()
        {
            Active = false;
        }

        public void StartAccumulating()
        {
            // The order matters. The counter and statistics are reset first, then one sample is
            // recorded while still inactive, which sets StartTime and adds a zero-time point.
            // Sampling is enabled only after that.
            _rawNumForceReads = 0;
            ResetStatistics();
            UpdateProperties();
            Active = true;
        }

        public double ElapsedSeconds => LatestTimeSpan.TotalSeconds;

        private DateTime StartTime { get; set; }

        private TimeSpan _latestTimeSpan;
        private ForceCellReadResult _currentReading;

        public TimeSpan LatestTimeSpan
        {
            get => _latestTimeSpan;
            private set
            {
                _latestTimeSpan = value;
                NotifyPropertyChanged(nameof(LatestTimeSpan));
            }
        }

        public double ReadingsPerSecond
        {
            get
            {
                // Counts reads since StartTime. For example, 50 reads over 2.5 s gives 20 readings
                // per second. Zero is returned while inactive or when no time has passed.
                if (!Active) return 0;
                var seconds = (DateTime.Now - StartTime).TotalSeconds;
                return seconds == 0 ? 0 : _rawNumForceReads / seconds;
            }
        }

        public string DiagnosticMessage
        {
            get
            {
                lock (this)
                {
                    // One builder is reused under the lock, so concurrent readers cannot
                    // interleave text.
                    _diagnosticMessageBuilder.Clear();
                    _diagnosticMessageBuilder.Append("Raw Force Read: ");
                    _diagnosticMessageBuilder.Append(RawForce);
                    _diagnosticMessageBuilder.Append("\nTared Value: ");
                    _diagnosticMessageBuilder.Append(TaredForce);
                    _diagnosticMessageBuilder.Append("\nBefore Absolute Value Pass:\n");
                    _diagnosticMessageBuilder.Append(RawForce - TaredForce);
                    _diagnosticMessageBuilder.Append("\nNumber to display on Screen: ");
                    _diagnosticMessageBuilder.Append(Force);
                    if (Active)
                    {
                        _diagnosticMessageBuilder.Append("\nReadings Per Second: ");
                        _diagnosticMessageBuilder.Append(ReadingsPerSecond.ToString("F2"));
                    }

                    return _diagnosticMessageBuilder.ToString();
                }
            }
        }
    }
}
