/*
 * Hand-driven doubles for the exercise screen's collaborators. RecordingExerciseScreen logs the
 * name of each action method a state calls, and it returns Saving's task from
 * SaveExerciseSetDetails so a test decides when a save ends. Its only member that changes
 * ExerciseState is SetExerciseState. HandFedMetrics has settable Speed and EncoderPosition that
 * raise PropertyChanged, counts Tare calls and otherwise reports fixed readings.
 * InMemoryExerciseSets keeps each saved set's notes, last update and comparison by Id, copies them
 * back on RefreshSet and counts refreshes. Its query members throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Media;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Domain;
using Galroza.Data.GraphTypes;
using Galroza.Data.Services;
using Galroza.Model;
using Galroza.Screens.ExerciseScreen.AutomaticInroad;
using Galroza.Screens.ExerciseScreen.Protocol;
using Galroza.Screens.ExerciseScreen.ViewModel;
using Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.Statistics;

namespace Galroza.Tests.Exercise
{
    /// <summary>Exercise screen as the states see it: records what they ask of it.</summary>
    internal class RecordingExerciseScreen : IExerciseViewModel
    {
        /// <summary>
        /// Action method names in call order, taken with nameof so they match the strings tests
        /// compare against.
        /// </summary>
        public List<string> Calls { get; } = new List<string>();
        /// <summary>
        /// Nothing in these fakes completes this task, so code awaiting SaveExerciseSetDetails
        /// stays suspended unless a test sets a result. A test can therefore check what happened
        /// before the save finished.
        /// </summary>
        public TaskCompletionSource<bool> Saving { get; } = new TaskCompletionSource<bool>();

        /// <summary>
        /// The empty accessors discard subscribers, so no property-change notification from this
        /// fake reaches anyone.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

        public void GoBackWhileSavingCurrentSet() => Calls.Add(nameof(GoBackWhileSavingCurrentSet));
        public void TransitionNext() => Calls.Add(nameof(TransitionNext));
        public Task SaveExerciseSetDetails()
        {
            Calls.Add(nameof(SaveExerciseSetDetails));
            return Saving.Task;
        }

        public void PlayAfterSetSound() => Calls.Add(nameof(PlayAfterSetSound));
        /// <summary>
        /// A real GraphParameters instance, so a scrolling strategy chosen by a state can be read
        /// back.
        /// </summary>
        public GraphParameters GraphParams { get; } = new GraphParameters();
        public bool AdjustParameterVisible { get; set; }
        public bool BackVisible { get; set; }
        public bool CanGoBack { get; set; }
        public bool StartVisible { get; set; }
        public bool StopVisible { get; set; }
        public bool FinishVisible { get; set; }
        public bool CancelVisible { get; set; }
        public bool CanEndRoutine { get; set; }
        public bool ResetCanBeVisible { get; set; }
        public bool AdjustSpeedVisible { get; set; }
        public bool ToggleMaxSubsetVisible { get; set; }
        public bool ProtocolTableVisible { get; set; }
        public bool CanAddExercise { get; set; }
        public bool ForceCanBeVisible { get; set; }
        /// <summary>
        /// Data-bearing members such as this return null and hold no value; tests read only the
        /// flags, the state slots and Calls.
        /// </summary>
        public ExerciseValues SetValues => null;
        public IExerciseState DuringState { get; set; }
        public ExerciseSet LastApplesToApplesExerciseSet => null;
        public IExerciseState AfterState { get; set; }
        public IExerciseState BeforeState { get; set; }
        public IExerciseMetrics ExerciseMetrics { get; set; }
        public bool CanGoNext { get; set; }
        public ObservableCollection<TimeSpanDataPoint> OutputGraphPoints => null;
        /// <summary>
        /// Only SetExerciseState writes this, so it shows the last state a transition moved the
        /// screen to.
        /// </summary>
        public IExerciseState ExerciseState { get; private set; }
        public ObservableCollection<TimeSpanDataPoint> GhostCarOutputPoints => null;
        public ObservableCollection<TimeSpanDataPoint> GhostCarForcePoints => null;
        public ObservableCollection<double> GraphMax => null;
        public IProtocol Protocol => null;
        public AutomaticInroadViewModel ConcentricInroadViewModel => null;
        public AutomaticInroadViewModel EccentricInroadViewModel => null;
        public ExerciseSet ExerciseSet => null;
        public void UpdateResetVisible() => Calls.Add(nameof(UpdateResetVisible));
        /// <summary>
        /// RaisePropertyChanged, SetGraphMax, SetCumulativeOutput and PlaySound do nothing and are
        /// not recorded, so they never appear in Calls.
        /// </summary>
        public void RaisePropertyChanged(string propertyName) { }
        public void UpdateDifferenceVisible() => Calls.Add(nameof(UpdateDifferenceVisible));
        public void SetExerciseState(IExerciseState newState) => ExerciseState = newState;
        public void GoBackWithoutSavingCurrentSet() => Calls.Add(nameof(GoBackWithoutSavingCurrentSet));
        public void SetGraphMax(int index, double value) { }
        public void ExerciseSetStarted() => Calls.Add(nameof(ExerciseSetStarted));
        public void SetupProtocolFromSummary() => Calls.Add(nameof(SetupProtocolFromSummary));
        public void SetCumulativeOutput(int index, double value) { }
        /// <summary>
        /// Always true, so states behave as if the screen shows a live set rather than a past one
        /// under review.
        /// </summary>
        public bool IsntSummaryState() => true;
        public void PlaySound(SoundPlayer player) { }
        public void OnStop() => Calls.Add(nameof(OnStop));
        public void OnCancel() => Calls.Add(nameof(OnCancel));
    }

    /// <summary>Force cell readings set by hand.</summary>
    internal class HandFedMetrics : IExerciseMetrics
    {
        private int _speed;
        private double _encoderPosition;

        public event PropertyChangedEventHandler PropertyChanged;

        public int TareCount { get; private set; }

        public int Speed
        {
            get => _speed;
            // Stores the value before raising PropertyChanged, so a listener reading Speed inside
            // the handler sees the new value.
            set
            {
                _speed = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Speed)));
            }
        }

        public double EncoderPosition
        {
            get => _encoderPosition;
            set
            {
                _encoderPosition = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EncoderPosition)));
            }
        }

        /// <summary>
        /// The remaining readings are fixed: inactive and zero, with an empty diagnostic message.
        /// HasSpeed and HasEncoderPosition are true so consumers treat the two settable values as
        /// available.
        /// </summary>
        public bool Active => false;
        public double Intensity => 0;
        public double ElapsedSeconds => 0;
        public double Force => 0;
        public int RawForce => 0;
        public int TaredForce => 0;
        public double Max => 0;
        public TimeSpan LatestTimeSpan => TimeSpan.Zero;
        public double RawOutput => 0;
        public double ReadingsPerSecond => 0;
        public bool HasSpeed => true;
        public bool HasEncoderPosition => true;
        public void ResetStatistics() { }
        public void StartAccumulating() { }
        public void StopAccumulating() { }
        /// <summary>
        /// Only counts the call; no force value changes.
        /// </summary>
        public void Tare() => TareCount++;
        public void HandleTimerTick() { }
        public ForceCellReadResult CurrentReading => default;
        public string DiagnosticMessage => "";
        public void OnGotForce(ForceCellReadResult readResult) { }
        public ObservableCollection<GraphModeDataPoint> GraphModeData { get; } = new ObservableCollection<GraphModeDataPoint>();
        public ObservableCollection<TimeSpanDataPoint> TimeSpanData { get; } = new ObservableCollection<TimeSpanDataPoint>();
        /// <summary>
        /// These write-only setters discard what they are given.
        /// </summary>
        public bool PositiveIsConcentric { set { } }
        public Direction DefaultDirection { set { } }
    }

    /// <summary>Exercise sets kept in memory; RefreshSet loads the stored copy's fields back into the set.</summary>
    internal class InMemoryExerciseSets : IExerciseSetDataService
    {
        /// <summary>
        /// Keyed by set Id, so a second save with the same Id overwrites the entry, while Saved
        /// gains one element per call.
        /// </summary>
        public Dictionary<int, (string Notes, DateTime LastUpdate, ExerciseSet Comparison)> Stored { get; } =
            new Dictionary<int, (string, DateTime, ExerciseSet)>();

        public List<ExerciseSet> Saved { get; } = new List<ExerciseSet>();
        public int Refreshes { get; private set; }

        public Task SaveExerciseSet(ExerciseSet exerciseSet)
        {
            Saved.Add(exerciseSet);
            // Only notes, last update and the comparison set are kept, and the comparison is kept
            // as the same object.
            Stored[exerciseSet.Id] = (exerciseSet.Notes, exerciseSet.LastUpdate, exerciseSet.ComparisonSet);
            return Task.CompletedTask;
        }

        public void RefreshSet(ExerciseSet set)
        {
            Refreshes++;
            // The Dictionary indexer throws KeyNotFoundException for an Id that was never saved.
            var (notes, lastUpdate, comparison) = Stored[set.Id];
            set.Notes = notes;
            set.LastUpdate = lastUpdate;
            set.ComparisonSet = comparison;
            // The cloud id is derived from the stored comparison, or null when there was none. A
            // refresh therefore undoes a later change to either field. For example, a set saved
            // with a comparison whose CloudId is "older" and later pointed at "newer" returns to
            // "older".
            set.ComparisonCloudId = comparison?.CloudId;
        }

        /// <summary>
        /// Queries outside what these tests drive throw NotSupportedException, so any call to them
        /// fails the test at once.
        /// </summary>
        public IEnumerable<ExerciseSet> GetPastSetsByExercise(ExerciseSet pullFromThisSet) => throw new NotSupportedException();
        public void PreparePreviousExerciseSet(ExerciseSet currentSet, bool matchOnProtocol = true) => throw new NotSupportedException();
        public IEnumerable<ExerciseSet> GetPastSessionWorkoutsByTime(DateTime latestTime) => throw new NotSupportedException();
        public IEnumerable<ExerciseSet> GetExercisesByTime(DateTime endingTime, TimeSpan goBackThisFar) => throw new NotSupportedException();
        public DateTime GetLatestExerciseTime() => throw new NotSupportedException();
        public IDataPager<ExerciseSet, int> PagerForExercise(ExerciseConfiguration config) => throw new NotSupportedException();
        public IDataPager<ExerciseSet, int> PagerForAll() => throw new NotSupportedException();
        public Dictionary<MachineType, List<ExerciseConfiguration>> GetExercisesPerformed() => throw new NotSupportedException();
        public ExerciseSet CreateNewSet(ExerciseType exercise) => throw new NotSupportedException();
        public ExerciseSet GetBySetId(int exerciseSetId) => throw new NotSupportedException();
        public void Dispose() { }
    }
}
