/*
 * Holds a persisted record of one performed set, with its exercise and machine, user, session,
 * timing, load and intensity, protocol and parameter, notes, cloud and sync fields, comparison-set
 * links and range-of-motion data. Most members are plain get/set pairs over backing fields. The
 * read-only properties recompute display values on every read: Output comes from elapsed time and
 * intensity, and the countdown and time-trial status strings come from Protocol and
 * ProtocolParameter. Exercise setup details are not stored on the set; they are looked up through
 * ExerciseConfiguration.Get on each access. Among the properties here, only Notes raises
 * PropertyChanged.
 */
using Galroza.Config;
using Galroza.Data.Extensions;
using Galroza.Data.GraphTypes;
using Galroza.Model;
using Galroza.Util.Extensions;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Galroza.Data.Domain
{
    public partial class ExerciseSet : PersistentObject<int>, INotifyPropertyChanged, IProtocolLine, IWorksWithRangeOfMotion2
    {
        private double _maxLoad;
        private double _intensity;
        private User _user;
        private long _session;

        /// <summary>
        /// Runs the parameterless constructor first, then records the session id, so anything that
        /// constructor sets is already in place when _session is assigned.
        /// </summary>
        public ExerciseSet(long sessionId)
            : this()
        {
            _session = sessionId;
        }

        public static readonly int MaxAlgorithmVersion = 4;

        public virtual User User
        {
            get { return this._user; }
            set { this._user = value; }
        }

        private double _elapsedSeconds;
        private string _notes;
        private ExerciseType _exercise;
        private ObservableCollection<GraphModeDataPoint> _detailedData;
        /// <summary>
        /// Lazy, so the tuple is computed at most once per instance, on the first read of either
        /// ConcentricInroad or EccentricInroad; both properties read from the same pair.
        /// </summary>
        private readonly Lazy<(string concentricInroad, string eccentricInroad)> _inroads;
        private int _protocolParameter;
        private DateTime _lastUpdate;
        private ProtocolType _protocol;
        private bool _deleted;
        private DateTime _lastCloudUpdate;
        private string _cloudId;
        private MachineType _machineType;
        private string _machineGuid;
        private int _locationId;
        private ExerciseSet _comparisonSet;
        private string _comparisonCloudId;
        private HardwareRevision _hardwareRevision;
        private bool _motionControllerEnabled;
        private string _repScheme;
        private string _serializedRepSchemeData;
        private string _serializedEventStreamData;
        private bool? _isOriginal;

        public virtual ExerciseType Exercise
        {
            get { return this._exercise; }
            set { this._exercise = value; }
        }

        public virtual string ExerciseName => _exercise.Name();

        public virtual string MachineName => MachineType.FullName();
        /// <summary>
        /// Appends the machine name only when the set's machine differs from the globally
        /// configured machine type and the set is not the IsAll placeholder. Example: a Row on Omni
        /// with Alpha configured gives "&lt;exercise name&gt; - &lt;machine name&gt;", but on the
        /// configured machine it gives just the exercise name.
        /// </summary>
        public virtual string FullExerciseName => MachineType != GloballyAvailableMachineOptions.MachineOptions.MachineType && !IsAll()
            ? _exercise.Name() + " - " + MachineType.FullName() : _exercise.Name();

        /// <summary>
        /// True only when both the machine and the exercise are None; a single None field does not
        /// count.
        /// </summary>
        public virtual bool IsAll()
        {
            return MachineType == MachineType.None && _exercise == ExerciseType.None;
        }

        public virtual double MaxLoad
        {
            get { return _maxLoad; }
            set { _maxLoad = value; }
        }

        public virtual double Intensity
        {
            get { return _intensity; }
            set { _intensity = value; }
        }

        public virtual DateTime ExerciseDate { get; set; }

        public virtual DateTime LastUpdate
        {
            get { return this._lastUpdate; }
            set { this._lastUpdate = value; }
        }

        public virtual long Session
        {
            get { return _session; }
            set { _session = value; }
        }

        public virtual double ElapsedSeconds
        {
            get { return _elapsedSeconds; }
            set { _elapsedSeconds = value; }
        }

        public virtual int ProtocolParameter
        {
            // A stored 0 is replaced by 40 only for sets whose ExerciseDate falls before the year
            // in the condition. Example: stored 0 on an older set reads as 40, and stored 0 on a
            // newer set reads as 0. A nonzero stored value is always returned unchanged.
            get { return _protocolParameter == 0 && ExerciseDate.Year < 2014 ? 40 : _protocolParameter; }
            set { _protocolParameter = value; }
        }

        public virtual TimeSpan ElapsedTime
        {
            get { return TimeSpan.FromSeconds(_elapsedSeconds); }
        }

        public virtual double Output
        {
            // Recomputed on each read. Example: 60 elapsed seconds at intensity 5 give 60 * 5 / 10
            // = 30.
            get { return this.ElapsedSeconds * this.Intensity / 10; }
        }

        public virtual ObservableCollection<GraphModeDataPoint> DetailedData
        {
            get { return this._detailedData; }
            set { this._detailedData = value; }
        }

        public virtual TimeSpan CountdownTime
        {
            get
            {
                // Uses the possibly substituted ProtocolParameter as seconds for Countdown sets,
                // and zero for every other protocol.
                return Protocol == ProtocolType.Countdown
                    ? TimeSpan.FromSeconds(ProtocolParameter)
                    : TimeSpan.FromSeconds(0);
            }
        }

        public virtual string CountdownFinished
        {
            get
            {
                // For Countdown sets it reads "Yes" once the elapsed seconds reach the parameter;
                // otherwise it shows the elapsed time. Example: parameter 90 with 75 elapsed
                // seconds gives "1:15". Any other protocol gives "N/A".
                return Protocol == ProtocolType.Countdown
                    ? (ElapsedSeconds >= ProtocolParameter
                        ? "Yes"
                        : TimeSpan.FromSeconds(ElapsedSeconds).ToString(@"m\:ss"))
                    : "N/A";
            }
        }

        public virtual string TimeTrialFinished
        {
            get
            {
                // Compares the unrounded Output with the parameter, but displays it rounded by F0.
                // Example: Output 29.6 against parameter 30 is not finished yet, and it still
                // shows "30".
                return Protocol == ProtocolType.TimeTrial ? (Output >= ProtocolParameter ? "Yes" : Output.ToString(@"F0")) : "N/A";
            }
        }

        public virtual string ProtocolLine => DataUtils.BuildProtocolLine(this);
        public virtual string ShortProtocolLine => DataUtils.BuildShortProtocolLine(this);

        public virtual ProtocolType Protocol
        {
            get { return this._protocol; }
            set { this._protocol = value; }
        }

        public virtual string Notes
        {
            get { return _notes; }
            set
            {
                this._notes = value;
                // The event is raised after the field is stored, so handlers read the new value.
                PropertyChanged.RaiseEvent(this, @"Notes");
            }
        }

        public virtual event PropertyChangedEventHandler PropertyChanged;

        public virtual int Speed { get; set; }
        public virtual string DisplayedSpeed => this.BuildDisplayedSpeed();

        public virtual string ShortRepScheme => this.BuildDisplayedRepScheme();
        public virtual string LongRepScheme => this.BuildLongRepScheme();

        public virtual bool Deleted
        {
            get { return this._deleted; }
            set { this._deleted = value; }
        }

        public virtual DateTime LastCloudUpdate
        {
            get { return this._lastCloudUpdate; }
            set { this._lastCloudUpdate = value; }
        }

        public virtual string CloudId
        {
            get { return this._cloudId; }
            set { this._cloudId = value; }
        }

        public virtual MachineType MachineType
        {
            get { return this._machineType; }
            set { this._machineType = value; }
        }

        public virtual string MachineGuid
        {
            get { return this._machineGuid; }
            set { this._machineGuid = value; }
        }

        public virtual int LocationId
        {
            get { return this._locationId; }
            set { this._locationId = value; }
        }

        public virtual ExerciseSet ComparisonSet
        {
            get { return this._comparisonSet; }
            set { _comparisonSet = value; }
        }
        public virtual string ComparisonCloudId
        {
            get { return this._comparisonCloudId; }
            set { this._comparisonCloudId = value; }
        }

        public virtual HardwareRevision HardwareRevision
        {
            get { return this._hardwareRevision; }
            set { this._hardwareRevision = value; }
        }

        public virtual bool MotionControllerEnabled
        {
            get { return this._motionControllerEnabled; }
            set { this._motionControllerEnabled = value; }
        }

        public virtual string RepScheme
        {
            get { return this._repScheme; }
            set { this._repScheme = value; }
        }

        public virtual string SerializedRepSchemeData
        {
            get { return _serializedRepSchemeData; }
            set { _serializedRepSchemeData = value; }
        }

        public virtual string SerializedEventStreamData
        {
            get { return _serializedEventStreamData; }
            set { _serializedEventStreamData = value; }
        }

        private RangeOfMotion2 _rangeOfMotion2;
        private string _romCloudId;
        private int? _maxAlgorithm;
        private double? _concentricMax;
        private double? _eccentricMax;
        private bool _hideFromStats;

        public virtual RangeOfMotion2 RangeOfMotion2
        {
            get { return this._rangeOfMotion2; }
            set { this._rangeOfMotion2 = value; }
        }

        public virtual string RomCloudId
        {
            get { return this._romCloudId; }
            set { this._romCloudId = value; }
        }

        /// <summary>
        /// Calls the lookup on every access, so an unlisted exercise/machine pair yields a new
        /// fallback instance each time; caching the result would avoid repeated allocation.
        /// </summary>
        public virtual ExerciseConfiguration ExerciseConfiguration => ExerciseConfiguration.Get(Exercise, MachineType);

        public virtual bool IsComparisonValid()
        {
            // False unless both User and ComparisonSet are present. The static Equals also gives
            // false when the comparison set's user is null, because User itself is known to be
            // non-null at that point.
            return User != null && ComparisonSet != null && Equals(ComparisonSet.User, User);
        }

        public virtual bool HasComparisonSetButNoComparisonCloudId()
        {
            // Flags a linked comparison set whose cloud id has not been recorded yet; unlike
            // IsMissingComparisonCloudId, it ignores sets that have no comparison at all.
            return ComparisonSet != null && ComparisonCloudId == null;
        }

        public virtual bool IsMissingComparisonCloudId()
        {
            return ComparisonCloudId == null;
        }

        public virtual bool HasCloudId()
        {
            return CloudId != null;
        }

        public virtual bool? IsOriginal
        {
            get { return _isOriginal; }
            set { this._isOriginal = value; }
        }

        public virtual int? MaxAlgorithm
        {
            get { return this._maxAlgorithm; }
            set { this._maxAlgorithm = value; }
        }

        public virtual double? ConcentricMax
        {
            get { return this._concentricMax; }
            set { this._concentricMax = value; }
        }

        public virtual double? EccentricMax
        {
            get { return this._eccentricMax; }
            set { this._eccentricMax = value; }
        }

        public virtual bool HideFromStats
        {
            get { return this._hideFromStats; }
            set { this._hideFromStats = value; }
        }

        public virtual string ConcentricInroad => _inroads.Value.concentricInroad;
        public virtual string EccentricInroad => _inroads.Value.eccentricInroad;

        public virtual string AsDescriptiveString()
        {
            // Requires User to be non-null because DisplayName is read unguarded. The date uses
            // the current culture's short date pattern.
            return $@"{FullExerciseName} on {this.ExerciseDate:d}: {ProtocolLine} by {User.DisplayName}";
        }

        private bool _needsSyncing;

        public virtual bool NeedsSyncing
        {
            get { return _needsSyncing; }
            // Only this class and derived types can change the flag; other code can only read it.
            protected set { _needsSyncing = value; }
        }
    }
}
