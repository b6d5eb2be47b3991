/*
 * Stores a range of motion for a user and exercise. It holds start and end positions, a range type
 * string, and bookkeeping on where and when it was recorded: location id, machine GUID, cloud id,
 * a confirmed flag, and creation and sync dates. It derives from PersistentObject<int> for its
 * local Id. LoopingRepSequenceData uses its positions as the baseline for detecting change, and
 * builds replacements through a caller-supplied factory.
 */
using System;
using System.ComponentModel;

namespace Galroza.Data.Domain
{
    public class RangeOfMotion2 : PersistentObject<int>, INotifyPropertyChanged
    {
        private DateTime _dateSynced;
        private DateTime _dateCreated;
        private bool _confirmed;
        private decimal _endPosition;
        private decimal _startPosition;
        private string _rangeType;
        private int _locationId;
        private string _machineGuid;
        /// <summary>
        /// A separate string identifier, distinct from the local integer Id inherited from
        /// PersistentObject.
        /// </summary>
        private string _cloudId;
        private User _user;
        private ExerciseType _exercise;

        public virtual User User
        {
            get => _user;
            set => _user = value;
        }

        public virtual string CloudId
        {
            get => _cloudId;
            set => _cloudId = value;
        }

        public virtual string MachineGuid
        {
            get => _machineGuid;
            set => _machineGuid = value;
        }

        public virtual int LocationId
        {
            get => _locationId;
            set => _locationId = value;
        }

        public virtual ExerciseType Exercise
        {
            get => _exercise;
            set => _exercise = value;
        }

        /// <summary>
        /// Held as a free string, so nothing here limits it to a fixed set of values.
        /// </summary>
        public virtual string RangeType
        {
            get => _rangeType;
            set => _rangeType = value;
        }

        public virtual decimal StartPosition
        {
            get => _startPosition;
            set => _startPosition = value;
        }

        public virtual decimal EndPosition
        {
            get => _endPosition;
            set => _endPosition = value;
        }

        public virtual bool Confirmed
        {
            get => _confirmed;
            set => _confirmed = value;
        }

        public virtual DateTime DateCreated
        {
            get => _dateCreated;
            set => _dateCreated = value;
        }

        /// <summary>
        /// Reads DateTime.MinValue, the default, until a caller assigns it.
        /// </summary>
        public virtual DateTime DateSynced
        {
            get => _dateSynced;
            set => _dateSynced = value;
        }

        public virtual event PropertyChangedEventHandler PropertyChanged;
    }
}
