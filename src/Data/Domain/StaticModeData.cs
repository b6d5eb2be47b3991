/*
 * Holds editable start and end positions and a countdown for a static range of motion, and raises
 * a change notification on every set. Once both positions exist, it builds a new range of motion
 * through a supplied maker function. The wrapped range of motion is used only to tell whether the
 * edited positions differ from it.
 */
using System;
using System.ComponentModel;
using Galroza.Data.Services;
using Galroza.Util;
using Galroza.Util.Exceptions;
using Newtonsoft.Json;

namespace Galroza.Data.Domain
{
    /// <summary>
    ///     This is the data that we can record for a <see cref="RangeOfMotion2" /> in Static mode. We do not persist this
    ///     object; we only
    ///     use this while the user is editing Static-mode settings, and user this to create a <see cref="RangeOfMotion2" />
    ///     instance when
    ///     finished.
    /// </summary>
    public class StaticModeData : BindableBase, IStartEndPosition, INotifyPropertyChanged, IEquatable<StaticModeData>
    {
        /// <summary>
        /// The starting range of motion; it is null when none was given, so any pair of set
        /// positions then counts as changed.
        /// </summary>
        private readonly RangeOfMotion2 _rangeOfMotion;
        private decimal? _startPosition;
        private decimal? _endPosition;
        private int _preExerciseTimer;

        public StaticModeData()
        {
        }

        /// <summary>
        ///     Create a new instance wrapping <paramref name="rangeOfMotion" />.
        /// </summary>
        /// <param name="rangeOfMotion"></param>
        /// <param name="preExerciseTimer"></param>
        public StaticModeData(RangeOfMotion2 rangeOfMotion, int preExerciseTimer = 5)
        {
            _rangeOfMotion = rangeOfMotion;
            // The null-conditional reads leave both positions null when no range of motion is
            // passed.
            StartPosition = rangeOfMotion?.StartPosition;
            EndPosition = rangeOfMotion?.EndPosition;
            PreExerciseTimer = preExerciseTimer;
        }

        public decimal? StartPosition
        {
            get => _startPosition;
            set
            {
                _startPosition = value;
                NotifyPropertyChanged(nameof(StartPosition));
            }
        }

        public decimal? EndPosition
        {
            get => _endPosition;
            set
            {
                _endPosition = value;
                NotifyPropertyChanged(nameof(EndPosition));
            }
        }

        /// <summary>
        /// Start is set before end, so listeners get two separate notifications in that order.
        /// </summary>
        public void UpdatePositions(decimal? startPosition, decimal? endPosition)
        {
            StartPosition = startPosition;
            EndPosition = endPosition;
        }

        public RangeOfMotion2 GetUpdatedRangeOfMotion(IWorksWithRangeOfMotion2 exerciseSet, RomCreatorFunc romMakerFunc)
        {
            // Throws when either position is missing, because the maker needs concrete values; the
            // new range is marked Static and stamped with local time.
            if (!StartPosition.HasValue || !EndPosition.HasValue) throw new ShouldNeverHappenException();
            return romMakerFunc.Invoke(exerciseSet, RangeType.Static, StartPosition.Value, EndPosition.Value, DateTime.Now);
        }

        /// <summary>
        /// True only when both positions are set and at least one differs from the original. For
        /// example, original 1.0 to 2.0 edited to 1.0 to 2.5 gives true, while clearing the end
        /// gives false.
        /// </summary>
        [JsonIgnore]
        public bool PositionsChanged =>
            (StartPosition != _rangeOfMotion?.StartPosition ||
             EndPosition != _rangeOfMotion?.EndPosition) &&
            StartPosition.HasValue && EndPosition.HasValue;

        public int PreExerciseTimer
        {
            get => _preExerciseTimer;
            set
            {
                _preExerciseTimer = value;
                NotifyPropertyChanged(nameof(PreExerciseTimer));
            }
        }

        public override string ToString()
        {
            // Shows only the start position to two decimals, so 1.5 becomes Position: 1.50; with
            // no start it shows an empty string.
            if (StartPosition.HasValue) return string.Format("Position: {0:F2}", StartPosition.Value);
            return "";
        }

        /// <summary>
        /// The wrapped range of motion is ignored as well, so two instances with the same start and
        /// timer are equal.
        /// </summary>
        public bool Equals(StaticModeData other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // We don't consider end position here.
            return _startPosition == other._startPosition && _preExerciseTimer == other._preExerciseTimer;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requiring an exact type match stops a subclass instance from comparing equal to this
            // class.
            if (obj.GetType() != GetType()) return false;
            return Equals((StaticModeData) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes the same two fields that Equals compares, so equal instances hash alike;
                // unchecked lets the multiplication wrap instead of throwing.
                return (_startPosition.GetHashCode() * 397) ^ _preExerciseTimer;
            }
        }
    }
}
