/*
 * Holds the settings for one looping rep: start and end positions, a speed for each direction, a
 * pause at each end, a pre-exercise countdown, a starting speed, and acceleration and deceleration
 * times. Positions are seeded from a RangeOfMotion2 given at construction, which stays fixed as
 * the baseline that PositionsChanged compares against. GetUpdatedRangeOfMotion turns the current
 * positions into a new range through a factory the caller supplies. Every setter raises a property
 * notification through BindableBase. Equality and hashing use the ten settable fields but not the
 * baseline range.
 */
using System;
using Galroza.Data.Services;
using Galroza.Model;
using Galroza.Services.ForceCell.Model;
using Galroza.Util;
using Galroza.Util.Exceptions;
using Newtonsoft.Json;

namespace Galroza.Data.Domain
{
    public class LoopingRepSequenceData : BindableBase, IStartEndPosition, IEquatable<LoopingRepSequenceData>
    {
        /// <summary>
        /// Null when the parameterless constructor is used, so PositionsChanged then compares
        /// against null for both positions.
        /// </summary>
        private readonly RangeOfMotion2 _rangeOfMotion;
        private decimal? _startPosition;
        private decimal? _endPosition;
        private MovementSpeed _startToEndSpeed;
        private MovementSpeed _endToStartSpeed;
        private decimal _pauseAfterEndPosition;
        private decimal _pauseAfterStartPosition;
        private int _preExerciseTimer;
        private MovementSpeed _startingSpeed;
        private decimal _accelerationTime;
        private decimal _decelerationTime;

        // used only for deserialization from json
        public LoopingRepSequenceData() { }

        /// <summary>
        /// A null range leaves both positions null. Assigning through the properties raises
        /// notifications already during construction.
        /// </summary>
        public LoopingRepSequenceData(RangeOfMotion2 rangeOfMotion, int preExerciseTimer = 5)
        {
            _rangeOfMotion = rangeOfMotion;
            PreExerciseTimer = preExerciseTimer;
            StartPosition = rangeOfMotion?.StartPosition;
            EndPosition = rangeOfMotion?.EndPosition;
        }

        public decimal? StartPosition
        {
            get => _startPosition;
            set
            {
                _startPosition = value;
                NotifyPropertyChanged();
            }
        }

        public decimal? EndPosition
        {
            get => _endPosition;
            set
            {
                _endPosition = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Old values are captured before assigning so the event can carry both. Each assignment
        /// raises its own property notification, and then PositionsUpdated fires once after both
        /// are set; for example, changing 10/20 to 12/18 gives old 10/20 and new 12/18.
        /// </summary>
        public void UpdatePositions(decimal? startPosition, decimal? endPosition)
        {
            var oldStartPosition = this.StartPosition;
            var oldEndPosition = this.EndPosition;
            this.StartPosition = startPosition;
            this.EndPosition = endPosition;
            PositionsUpdated?.Invoke(
                this, 
                new PositionsUpdatedEventArgs(
                    oldStartPosition: oldStartPosition,
                    oldEndPosition: oldEndPosition,
                    newStartPosition: startPosition,
                    newEndPosition: endPosition
                )
            );
        }

        public MovementSpeed StartToEndSpeed
        {
            get => _startToEndSpeed;
            set
            {
                _startToEndSpeed = value;
                NotifyPropertyChanged();
            }
        }
        public MovementSpeed EndToStartSpeed
        {
            get => _endToStartSpeed;
            set
            {
                _endToStartSpeed = value;
                NotifyPropertyChanged();
            }
        }
        public decimal PauseAfterEndPosition
        {
            get => _pauseAfterEndPosition;
            set
            {
                _pauseAfterEndPosition = value;
                NotifyPropertyChanged();
            }
        }
        public decimal PauseAfterStartPosition
        {
            get => _pauseAfterStartPosition;
            set
            {
                _pauseAfterStartPosition = value;
                NotifyPropertyChanged();
            }
        }
        public int PreExerciseTimer
        {
            get => _preExerciseTimer;
            set
            {
                _preExerciseTimer = value;
                NotifyPropertyChanged();
            }
        }
        public MovementSpeed StartingSpeed
        {
            get => _startingSpeed;
            set
            {
                _startingSpeed = value;
                NotifyPropertyChanged();
            }
        }
        public decimal AccelerationTime
        {
            get => _accelerationTime;
            set
            {
                _accelerationTime = value;
                NotifyPropertyChanged();
            }
        }
        public decimal DecelerationTime
        {
            get => _decelerationTime;
            set
            {
                _decelerationTime = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// True only when at least one position differs from the baseline, both positions are set,
        /// and they are not both zero. For example, with baseline 10/20, current 10/25 gives true,
        /// 0/0 gives false, and null/25 gives false. With no baseline, any set pair other than 0/0
        /// counts as changed.
        /// </summary>
        [JsonIgnore]
        public bool PositionsChanged =>
            (StartPosition != _rangeOfMotion?.StartPosition
          || EndPosition != _rangeOfMotion?.EndPosition)
          && (StartPosition != null && EndPosition != null
          && (StartPosition != 0 || EndPosition != 0));

        /// <summary>
        /// Mirrors the sequence so that the same movement runs from the other end: positions,
        /// directional speeds and end pauses trade places. StartingSpeed, ramp times and the timer
        /// stay as they are. PositionsUpdated is not raised here because the swap goes through the
        /// properties rather than UpdatePositions.
        /// </summary>
        public void SwapSides()
        {
            var tempStartPosition = StartPosition;
            StartPosition = EndPosition;
            EndPosition = tempStartPosition;

            var tempEndToStartSpeed = StartToEndSpeed;
            StartToEndSpeed = EndToStartSpeed;
            EndToStartSpeed = tempEndToStartSpeed;

            var tempTimeAfterEndPosition = PauseAfterEndPosition;
            PauseAfterEndPosition = PauseAfterStartPosition;
            PauseAfterStartPosition = tempTimeAfterEndPosition;
        }

        public RangeOfMotion2 GetUpdatedRangeOfMotion(IWorksWithRangeOfMotion2 exerciseSet, RomCreatorFunc romMakerFunc)
        {
            // Precondition: both positions must be set before a range can be built from them.
            if (StartPosition == null || EndPosition == null) throw new ShouldNeverHappenException();
            // The new range is always tagged Automatic and stamped with local time from
            // DateTime.Now.
            return romMakerFunc(exerciseSet, RangeType.Automatic, StartPosition.Value, EndPosition.Value, DateTime.Now);
        }

        /// <summary>
        /// Returns an empty string unless both positions are set.
        /// </summary>
        public override string ToString()
        {
            if (StartPosition == null) return "";
            if (EndPosition == null) return "";
            // An absolute distance makes the direction irrelevant. For example, start 20 and end 5
            // gives 15, and both halves are timed over that same distance, differing only in their
            // top speed.
            var dist = Math.Abs(StartPosition.Value - EndPosition.Value);
            var (_, firstHalfTotalTime) = SpeedCalculations.CalculateTimeForSpeed(dist, AccelerationTime, DecelerationTime, StartingSpeed.InchesPerSecond, StartToEndSpeed.InchesPerSecond);
            var (_, secondHalfTotalTime) = SpeedCalculations.CalculateTimeForSpeed(dist, AccelerationTime, DecelerationTime, StartingSpeed.InchesPerSecond, EndToStartSpeed.InchesPerSecond);
            return $"Start: {StartPosition.Value:F2}, End: {EndPosition.Value:F2}\n"
                 + $"First Half:  Travel Time: {firstHalfTotalTime:#.##} secs, Pause: {PauseAfterEndPosition:#.##} secs\n"
                 + $"Second Half: Travel Time: {secondHalfTotalTime:#.##} secs, Pause: {PauseAfterStartPosition:#.##} secs";
        }

        /// <summary>
        /// Raised only by UpdatePositions, never by the individual property setters.
        /// </summary>
        public event EventHandler<PositionsUpdatedEventArgs> PositionsUpdated;

        /// <summary>
        /// Compares fields directly, so the baseline range is ignored: two sequences built from
        /// different ranges but holding the same values are equal. Two null positions compare as
        /// equal.
        /// </summary>
        public bool Equals(LoopingRepSequenceData other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return _startPosition == other._startPosition 
                && _endPosition == other._endPosition
                && _startToEndSpeed.Equals(other._startToEndSpeed) 
                && _endToStartSpeed.Equals(other._endToStartSpeed) 
                && _pauseAfterEndPosition == other._pauseAfterEndPosition 
                && _pauseAfterStartPosition == other._pauseAfterStartPosition
                && _preExerciseTimer == other._preExerciseTimer 
                && _startingSpeed.Equals(other._startingSpeed)
                && _accelerationTime == other._accelerationTime 
                && _decelerationTime == other._decelerationTime;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, so an instance of a derived class never equals
            // a base instance.
            return obj.GetType() == GetType() && Equals((LoopingRepSequenceData) obj);
        }

        /// <summary>
        /// Combines the same fields as Equals by multiplying by 397 and XOR-ing, and unchecked lets
        /// the multiplication wrap on overflow. All of these fields are mutable, so the hash
        /// changes whenever a property changes; an instance must not be changed while it is a key
        /// in a dictionary or a member of a set.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = _startPosition.GetHashCode();
                hashCode = (hashCode * 397) ^ _endPosition.GetHashCode();
                hashCode = (hashCode * 397) ^ _startToEndSpeed.GetHashCode();
                hashCode = (hashCode * 397) ^ _endToStartSpeed.GetHashCode();
                hashCode = (hashCode * 397) ^ _pauseAfterEndPosition.GetHashCode();
                hashCode = (hashCode * 397) ^ _pauseAfterStartPosition.GetHashCode();
                // An int is mixed in as its own value.
                hashCode = (hashCode * 397) ^ _preExerciseTimer;
                hashCode = (hashCode * 397) ^ _startingSpeed.GetHashCode();
                hashCode = (hashCode * 397) ^ _accelerationTime.GetHashCode();
                hashCode = (hashCode * 397) ^ _decelerationTime.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// With both positions set, returns true when positions rise from start to end and
        /// positiveIsConcentric is set, or fall and it is not. For example, start 4, end 18 gives
        /// true if positiveIsConcentric, else false. Equal positions give false, and a missing
        /// position gives true.
        /// </summary>
        public bool StartIsConcentric(bool positiveIsConcentric)
        {
            if (StartPosition is decimal sp && EndPosition is decimal ep)
                return positiveIsConcentric ? ep > sp : sp > ep;
            return true;
        }
    }
}
