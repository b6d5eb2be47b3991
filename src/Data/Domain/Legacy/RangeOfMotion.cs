/*
 * Stores a user's saved range of motion in its older form. It ties the user, machine type,
 * hardware revision and exercise to a start and end position, a range type string, and two update
 * timestamps. It derives from PersistentObject<int>, so once saved its identity comes from the
 * integer Id. Every property is a virtual accessor that reads or writes its own backing field with
 * no checks.
 */
using System;
using Galroza.Data.Services;
using Galroza.Model;
using System.ComponentModel;

namespace Galroza.Data.Domain.Legacy
{
    /// <summary>
    /// A range of motion which has been previously stored for the current user.
    /// </summary>
    public class RangeOfMotion : PersistentObject<int>, INotifyPropertyChanged
    {
        private User _user;
        private MachineType _machineType;
        private HardwareRevision _hardwareRevision;
        private ExerciseType _exercise;
        private DateTime _lastCloudUpdate;
        private DateTime _lastUpdate;
        /// <summary>
        /// No order is enforced between start and end, so either may be the larger value.
        /// </summary>
        private decimal _startPosition;
        private decimal _endPosition;
        private string _rangeType;

        public virtual User User
        {
            get => _user;
            set => _user = value;
        }

        public virtual MachineType MachineType
        {
            get => _machineType;
            set => _machineType = value;
        }

        public virtual HardwareRevision HardwareRevision
        {
            get => _hardwareRevision;
            set => _hardwareRevision = value;
        }

        public virtual ExerciseType Exercise
        {
            get => _exercise;
            set => _exercise = value;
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

        public virtual string RangeType
        {
            get => _rangeType;
            set => _rangeType = value;
        }

        /// <summary>
        /// LastUpdate and LastCloudUpdate are independent timestamps set by callers, and nothing in
        /// this class keeps them in step.
        /// </summary>
        public virtual DateTime LastUpdate
        {
            get => _lastUpdate;
            set => _lastUpdate = value;
        }

        public virtual DateTime LastCloudUpdate
        {
            get => _lastCloudUpdate;
            set => _lastCloudUpdate = value;
        }

        public virtual event PropertyChangedEventHandler PropertyChanged;
    }
}
