/*
 * Runs an automatic movement mode in which the motor loops between a stored start and end position
 * for each set. The looping sequence settings are stored as JSON on the exercise set under a fixed
 * scheme name. InitDeviceRelatedValues loads the sequence data from the set, its comparison set or
 * fresh defaults, and the set lifecycle callbacks and checklist predicates read the _exerciseSet
 * and ActualData it fills in. Positions are chosen through a set-positions view model whose
 * Configured event updates the data, saves it, refreshes the parent's checklist and moves the
 * motor. Property-changed events from the parent and from the sequence data are raised again as
 * changes to TripPlannerVisible and PreExerciseTimer so bound views refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Domain;
using Galroza.Data.Extensions;
using Galroza.Data.Services;
using Galroza.Model;
using Galroza.Screens.ExerciseScreen.SetPositions;
using Galroza.Screens.ExerciseScreen.ViewModel;
using Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress;
using Galroza.Services.ForceCell;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.MotorController.EventStream;
using Galroza.Services.ForceCell.Scx11;
using Galroza.Util.Exceptions;
using Galroza.Util.Extensions;
using Galroza.Util.Wpf.Extensions;
using Newtonsoft.Json;

namespace Galroza.Screens.ExerciseScreen.MovementMode.Automatic
{
    public partial class AutomaticMode : IMovementMode
    {
        /// <summary>
        /// SaveDataToSet writes this name to ExerciseSet.RepScheme, and it is the only name Parse
        /// accepts.
        /// </summary>
        private const string RepSchemeName = "LoopingRepSequence";
        private IMovementModeCompatible Parent { get; }
        private SetPositionsViewModel _setPositionsViewModel;

        private LoopingRepSequenceSetupViewModel _mcSetupViewModel;
        private bool _setupPositionsVisible;

        /// <summary>
        /// Assigned only through the ActualData property, so its change subscription always follows
        /// the current instance.
        /// </summary>
        private LoopingRepSequenceData _actualData;
        /// <summary>
        /// Set passed to InitDeviceRelatedValues; the lifecycle, checklist and dialog methods read
        /// its configuration and RangeOfMotion2, so they rely on that call having run first.
        /// </summary>
        private ExerciseSet _exerciseSet;

        /// <summary>
        /// InitDeviceRelatedValues switches the parent to Reps when its current protocol is not in
        /// this list, unless the set's own protocol is requested.
        /// </summary>
        public IReadOnlyList<ProtocolType> ProtocolsAllowed { get; } = new ObservableCollection<ProtocolType>
        {
            ProtocolType.Reps,
            ProtocolType.Time,
            ProtocolType.None
        };

        public string Name { get; } = nameof(Automatic);

        /// <summary>
        /// Subscribes to the parent first so later StartVisible changes reach TripPlannerVisible;
        /// the last constructor argument is true when the parent has no stored Automatic ranges.
        /// </summary>
        public AutomaticMode(IMovementModeCompatible parent)
        {
            Parent = parent;
            AddPropertyChangedListener(Parent, ParentViewModelOnPropertyChanged);
            NotifyPropertyChanged(nameof(TripPlannerVisible));
            MotorHandler = parent.MotorHandler;
            SetPositionsViewModel = new SetPositionsViewModel(Parent.MotorControllerState, Parent.ControllerEvents, Parent.PositionSource, Parent.MachineConstraints, Parent.MotorHandler, !Parent.HasExistingRanges(RangeType.Automatic));
        }

        /// <summary>
        /// Only StartVisible is handled, because TripPlannerVisible is derived from it.
        /// </summary>
        private void ParentViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case nameof(Parent.StartVisible):
                    NotifyPropertyChanged(nameof(TripPlannerVisible));
                    break;
            }
        }

        private LoopingRepSequenceData ActualData
        {
            get => _actualData;
            // Moves the change subscription from the old data object to the new one so a replaced
            // object stops raising notifications here, then announces ActualData, Data and
            // TripPlannerVisible, since all three derive from this field.
            set
            {
                RemovePropertyChangedListener(_actualData, ActualDataOnPropertyChanged);
                _actualData = value;
                AddPropertyChangedListener(_actualData, ActualDataOnPropertyChanged);
                NotifyPropertyChanged(nameof(ActualData));
                NotifyPropertyChanged(nameof(Data));
                NotifyPropertyChanged(nameof(TripPlannerVisible));
            }
        }

        /// <summary>
        /// Any change may alter whether both positions are set, so TripPlannerVisible is raised for
        /// every property; PreExerciseTimer is raised only for its own property.
        /// </summary>
        private void ActualDataOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged(nameof(TripPlannerVisible));
            if (e.PropertyName == nameof(ActualData.PreExerciseTimer))
            {
                NotifyPropertyChanged(nameof(PreExerciseTimer));
            }
        }

        /// <summary>
        /// Tolerates null so the ActualData setter can unsubscribe from a null old value on the
        /// first assignment.
        /// </summary>
        private static void AddPropertyChangedListener(INotifyPropertyChanged inpcInstance, PropertyChangedEventHandler handler)
        {
            if (inpcInstance != null)
            {
                inpcInstance.PropertyChanged += handler;
            }
        }

        private static void RemovePropertyChangedListener(INotifyPropertyChanged inpcInstance, PropertyChangedEventHandler propertyChangedEventHandler)
        {
            if (inpcInstance != null)
            {
                inpcInstance.PropertyChanged -= propertyChangedEventHandler;
            }
        }

        public IStartEndPosition Data => ActualData;
        public bool SpeedVisible => SetupPositionsVisible;

        /// <summary>
        /// Returns null for any other scheme name, leaving the caller to try other modes.
        /// </summary>
        internal static IMovementMode Parse(string schemeName, IMovementModeCompatible parentViewModel)
        {
            if (schemeName != RepSchemeName) return null;
            return new AutomaticMode(parentViewModel);
        }

        /// <summary>
        /// Falls back to 5 while no sequence data is loaded.
        /// </summary>
        public int PreExerciseTimer => ActualData?.PreExerciseTimer ?? 5;

        public void SaveDataToSet(ExerciseSet set)
        {
            set.RepScheme = RepSchemeName;
            // Serializes through the IStartEndPosition view, which refers to the same object as
            // ActualData.
            set.SerializedRepSchemeData = JsonConvert.SerializeObject(Data);
        }

        /// <summary>
        /// Reads both positions with .Value, so they must be set. The accumulator is started before
        /// the loop runs so samples from the first rep are captured. For example, a Reps protocol
        /// with parameter 12 runs the loop for 12 reps.
        /// </summary>
        public async void OnSetStarted()
        {
            var range = new RangeOfMotion(ActualData.StartPosition.Value, ActualData.EndPosition.Value);
            var speedWaitParams = new RepSpeedWaitParams(ActualData.StartToEndSpeed, ActualData.EndToStartSpeed, ActualData.PauseAfterEndPosition, ActualData.PauseAfterStartPosition);
            Parent.Accumulator.StartAccumulating();

            // The exercise is finished here only when the controller reports true; otherwise the
            // exercise state is left unchanged.
            var wentAutomatic = await Parent.MotorControllerState.RunLoopingSequence(range, speedWaitParams, DetermineRepNumber(), (IEventStreamAccumulatorInput)Parent.Accumulator);
            if (wentAutomatic)
            {
                Parent.ExerciseState.FinishExercise();
            }
        }

        public void OnSetStarting()
        {
            MotorHandler.StopTheMotor();
            MotorHandler.CancelAnyPendingMoves();
        }

        /// <summary>
        /// Stops the motor and clears pending moves so the move to the start position is not queued
        /// behind an earlier one; the callback runs only once the motor is in the start position.
        /// </summary>
        public Task BeforeSetStarting(Action toDoWhenReady)
        {
            MotorHandler.StopTheMotor();
            MotorHandler.CancelAnyPendingMoves();
            return MoveToStartingPosition(toDoWhenReady);
        }

        public void OnSetStopping()
        {
            MotorHandler.StopTheMotor();
        }

        /// <summary>
        /// Skips the move when NeedsToMove reports the motor is already in place. If the move does
        /// not reach its destination, the callback is never invoked, so whatever the caller planned
        /// for readiness does not happen.
        /// </summary>
        private async Task MoveToStartingPosition(Action toDoAfterInStartPosition)
        {
            MotorHandler.StopTheMotor();
            if (MotorHandler.NeedsToMove(ActualData.StartPosition.Value))
            {
                MotorHandler.PrepareToMove();
                var reachedDestination = await MotorHandler.MoveTheMotor(ActualData.StartPosition.Value, 50, $"Moving to Position: {ActualData.StartPosition.Value:F2}\"", CancellationToken.None, false);
                if (!reachedDestination) return;
            }

            toDoAfterInStartPosition();
        }

        /// <summary>
        /// Under a Reps protocol the parameter value is the loop count, so 10 reps gives 10; time
        /// and no-protocol sets use the fixed value below.
        /// </summary>
        private uint DetermineRepNumber()
        {
            if (Parent.Protocol.Type == ProtocolType.Reps)
            {
                return (uint)Parent.Protocol.ParameterValue;
            }
            else
            {
                return 99; // Arbitrary number to represent "as many reps as you can"
            }
        }

        /// <summary>
        /// Whether to move immediately and where to go both come from the set's configuration and
        /// the controller values; the motor move is returned so the caller can await it.
        /// </summary>
        public Task OnSetStopped()
        {
            var immediately = MovementModeUtils.ShouldMoveImmediately(_exerciseSet);
            var position = MovementModeUtils.PostExercisePosition(_exerciseSet, Parent.MotorControllerValues);
            return MovementModeUtils.MoveToPositionIntelligently(immediately, position, MotorHandler, _exerciseSet.ExerciseConfiguration.MovingAwayMessage);
        }

        public void OnCancelling()
        {
            MotorHandler.StopTheMotor();
        }

        /// <summary>
        /// Follows the same path as OnSetStopped, but targets the cancel position instead of the
        /// post-exercise one.
        /// </summary>
        public Task OnCancelled()
        {
            var immediately = MovementModeUtils.ShouldMoveImmediately(_exerciseSet);
            var position = MovementModeUtils.CanceledPosition(_exerciseSet, Parent.MotorControllerValues);
            return MovementModeUtils.MoveToPositionIntelligently(immediately, position, MotorHandler, _exerciseSet.ExerciseConfiguration.MovingAwayMessage);
        }

        public Task OnPreExerciseCountdownCancelled()
        {
            return MovementModeUtils.MoveToPreExerciseCountdownCanceledPosition(_exerciseSet, MotorHandler);
        }

        /// <summary>
        /// Ready means both positions are set and the set holds a confirmed range in
        /// RangeOfMotion2.
        /// </summary>
        public bool IsReady()
        {
            return IsRangeOfMotionSetup();
        }

        /// <summary>
        /// Order matters. The set is stored and the protocol settled first, then the sequence data
        /// and range are resolved. The trip planner is built only after that because it is given
        /// ActualData, and finally the motor moves to the pre-exercise position.
        /// </summary>
        public async Task InitDeviceRelatedValues(ExerciseSet set, bool useProtocolFromSet = false)
        {
            _exerciseSet = set; // squirrelly, but ok...
            if (useProtocolFromSet)
            {
                Parent.SetProtocol(set.Protocol);
            }
            else if (!ProtocolsAllowed.Contains(Parent.Protocol.Type))
            {
                Parent.SetProtocol(ProtocolType.Reps);
            }

            InitSequenceData(set);
            InitRangeOfMotion(set);

            TripPlannerViewModel = new LoopingRepSequenceSetupViewModel(ActualData, ShowSetupPositions, set.ExerciseConfiguration.PositiveIsConcentric);
            NotifyPropertyChanged(nameof(TripPlannerVisible));
            await MovementModeUtils.MoveToPreExercisePosition(set, Parent.ExerciseState, Parent.PositionSource, MotorHandler);

            // The protocol table is hidden only while the exercise has not started.
            if (Parent.ExerciseState is BeforeExerciseState)
            {
                Parent.ProtocolTableVisible = false;
            }
        }

        /// <summary>
        /// Acts only before the exercise starts. An Automatic range on the comparison set is copied
        /// over. If a comparison set exists but has no range, the first stored Automatic range
        /// matching the current start and end becomes the set's range, and both positions are
        /// snapped onto its exact endpoints.
        /// </summary>
        private void InitRangeOfMotion(ExerciseSet set)
        {
            if (Parent.ExerciseState is BeforeExerciseState)
            {
                if (set.ComparisonSet?.RangeOfMotion2?.RangeType == RangeType.Automatic.Description())
                {
                    set.RangeOfMotion2 = set.ComparisonSet.RangeOfMotion2;
                }

                if (set.ComparisonSet != null && set.ComparisonSet.RangeOfMotion2 == null)
                {
                    if (ActualData.StartPosition.HasValue && ActualData.EndPosition.HasValue)
                    {
                        var matchingRanges = Parent.MatchingRanges(RangeType.Automatic, ActualData.StartPosition.Value, ActualData.EndPosition.Value);
                        if (matchingRanges.Any())
                        {
                            var range = matchingRanges.First();
                            set.RangeOfMotion2 = range;

                            ActualData.StartPosition = ChoosePositionInExistingRange(ActualData.StartPosition.Value, range);
                            ActualData.EndPosition = ChoosePositionInExistingRange(ActualData.EndPosition.Value, range);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Snaps a position to whichever range endpoint lies within 0.05 of it, checking the start
        /// first. For example, 10.03 against a range of 10.00 to 24.00 returns 10.00, while 15.00
        /// matches neither endpoint and throws.
        /// </summary>
        private static decimal ChoosePositionInExistingRange(decimal actualPosition, RangeOfMotion2 useThisRange)
        {
            var epsilon = 0.05M;
            if (useThisRange.StartPosition >= actualPosition - epsilon &&
                useThisRange.StartPosition <= actualPosition + epsilon)
            {
                return useThisRange.StartPosition;
            }
            if (useThisRange.EndPosition >= actualPosition - epsilon &&
                        useThisRange.EndPosition <= actualPosition + epsilon)
            {
                return useThisRange.EndPosition;
            }

            throw new ShouldNeverHappenException(
                $"Position: {actualPosition:F2} does not match up with Start: {useThisRange.StartPosition:F2} *or* End: {useThisRange.EndPosition:F2} but it should!");
        }

        /// <summary>
        /// Confirm Positions is a warning that passes when no range is chosen or the chosen range
        /// is confirmed. Set Positions is not a warning and passes only when IsRangeOfMotionSetup
        /// does. Both items open the positions dialog.
        /// </summary>
        public void AddChecklistItems(Checklist checklist)
        {
            var confirmPositions = new ChecklistItem(
                "Confirm Positions",
                RangeIsConfirmedOrNoRangeAtAll,
                isWarning: true, 
                ShowSetupPositions);
            checklist.AddItem(confirmPositions);

            var setPositions = new ChecklistItem(
                "Set Positions",
                IsRangeOfMotionSetup,
                isWarning: false, 
                ShowSetupPositions);
            checklist.AddItem(setPositions);
        }
        
        /// <summary>
        /// Any e-stop status other than Ok closes an open positions dialog.
        /// </summary>
        public void EstopStatusChanged(EstopStatus newStatus)
        {
            if (SetupPositionsVisible && newStatus != EstopStatus.Ok)
            {
                HidePositionsDialog();
            }
        }

        private bool IsRangeOfMotionSetup()
        {
            return ActualData?.StartPosition != null && ActualData?.EndPosition != null && _exerciseSet?.RangeOfMotion2 != null;
        }

        /// <summary>
        /// Fails only when both positions are set but the set has no confirmed range, for example
        /// when positions came from stored data without a matching range.
        /// </summary>
        private bool RangeIsConfirmedOrNoRangeAtAll()
        {
            return (ActualData?.StartPosition != null && ActualData?.EndPosition != null && _exerciseSet?.RangeOfMotion2 != null) ||
                   (ActualData?.StartPosition == null || ActualData?.EndPosition == null);
        }

        private void AddPositionsViewModelEventListeners(SetPositionsViewModel viewModel)
        {
            if (viewModel == null) return;
            viewModel.Configured += OnPositionsConfigured;
            viewModel.Cancelled += OnPositionsCancelled;
        }

        private void HidePositionsDialog()
        {
            SetupPositionsVisible = false;
        }

        private void RemovePositionsViewModelEventListeners(SetPositionsViewModel viewModel)
        {
            if (viewModel == null) return;
            viewModel.Configured -= OnPositionsConfigured;
            viewModel.Cancelled -= OnPositionsCancelled;
        }

        private void OnPositionsCancelled(object sender, EventArgs e)
        {
            HidePositionsDialog();
        }

        /// <summary>
        /// The work runs on the dispatcher in a local async void that nothing awaits, so its
        /// try/catch is where failures are caught and reported through the parent. The steps run in
        /// order: hide the dialog, apply and constrain the positions, save them, recheck start and
        /// the checklist, then move after a one-second delay.
        /// </summary>
        private void OnPositionsConfigured(object sender, PositionsSetEventArgs e)
        {
            async void UpdatePositions()
            {
                try
                {
                    HidePositionsDialog();
                    UpdatePositionData(e);
                    await SavePositionToDatabase();

                    // Check if exercise can already be started
                    await Parent.CheckIfCanStart();
                    Parent.UpdateChecklist();
                    NotifyPropertyChanged(nameof(TripPlannerVisible));

                    var homePosition = Parent.MotorControllerValues.HomePosition;
                    var postSetPositionsPosition = CalculatePostSetPositionsPosition(ActualData.StartPosition.Value, ActualData.EndPosition.Value, homePosition, _exerciseSet.ExerciseConfiguration);
                    await MotorHandler.DelayedMoveTo(postSetPositionsPosition, TimeSpan.FromSeconds(1), $"Moving to Position {postSetPositionsPosition:F2}\"", false);
                }
                catch (Exception ex)
                {
                    Parent.NotifyExceptionAction?.Invoke("Got an exception when handling the results of positions being configured", ex);
                }
            }

            ActionExtensions.RunOnDispatcherAsync(UpdatePositions, true);
        }

        /// <summary>
        /// A configured PostSetPositionsPosition takes precedence; otherwise MotorHandler.ClosestTo
        /// is given the home position and both ends.
        /// </summary>
        private static decimal CalculatePostSetPositionsPosition(decimal startPosition, decimal endPosition, decimal retractedPosition, ExerciseConfiguration exerciseConfig)
        {
            return exerciseConfig.PostSetPositionsPosition ?? MotorHandler.ClosestTo(retractedPosition, startPosition, endPosition);
        }

        /// <summary>
        /// Positions are checked against the machine constraints right after being applied and may
        /// be cleared.
        /// </summary>
        private void UpdatePositionData(PositionsSetEventArgs e)
        {
            ActualData.UpdatePositions(e.RangeOfMotion.StartPosition, e.RangeOfMotion.EndPosition);
            MakeSurePositionsFitInsideConstraints();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Removes every subscription this instance made on the parent, the data and the
            // positions view model, so none of them calls into it after disposal.
            RemovePropertyChangedListener(Parent, ParentViewModelOnPropertyChanged);
            RemovePropertyChangedListener(_actualData, ActualDataOnPropertyChanged);
            MotorHandler.MovementModeDetached();
            RemovePositionsViewModelEventListeners(_setPositionsViewModel);
            (SetPositionsViewModel as IDisposable)?.Dispose();
            (TripPlannerViewModel as IDisposable)?.Dispose();
        }

        /// <summary>
        /// The setter unsubscribes and disposes the previous view model before taking the new one,
        /// so only the current instance raises Configured or Cancelled here. The value must be a
        /// SetPositionsViewModel or null, or the cast throws.
        /// </summary>
        public object SetPositionsViewModel
        {
            get => _setPositionsViewModel;
            private set
            {
                RemovePositionsViewModelEventListeners(_setPositionsViewModel);
                _setPositionsViewModel?.Dispose();
                _setPositionsViewModel = (SetPositionsViewModel)value;
                AddPositionsViewModelEventListeners(_setPositionsViewModel);
                NotifyPropertyChanged(nameof(SetPositionsViewModel));
            }
        }

        public object TripPlannerViewModel
        {
            get => _mcSetupViewModel;
            private set
            {
                _mcSetupViewModel = (LoopingRepSequenceSetupViewModel)value;
                NotifyPropertyChanged(nameof(TripPlannerViewModel));
            }
        }

        private MotorHandler MotorHandler { get; }

        /// <summary>
        /// Showing the dialog first prepares the positions view model with the current set's
        /// configuration. SpeedVisible mirrors this flag, so both are raised.
        /// </summary>
        public bool SetupPositionsVisible
        {
            get => _setupPositionsVisible;
            private set
            {
                _setupPositionsVisible = value;
                if (value)
                {
                    _setPositionsViewModel.PrepareToShowForExercise(_exerciseSet.ExerciseConfiguration);
                }
                NotifyPropertyChanged(nameof(SetupPositionsVisible));
                NotifyPropertyChanged(nameof(SpeedVisible));
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Data is taken from the set's own stored data first, then from the comparison set, then
        /// from defaults, and out-of-range positions are cleared. Outside the summary state, the
        /// device's acceleration, deceleration and starting speed overwrite the stored values; in
        /// the summary state the stored values are kept.
        /// </summary>
        internal void InitSequenceData(ExerciseSet set)
        {
            ActualData = set.ReadSequenceData()
                         ?? set.ComparisonSet?.ReadSequenceData()
                         ?? CreateInitialSequenceData(set);

            MakeSurePositionsFitInsideConstraints();

            if (Parent.IsntSummaryState())
            {
                ActualData.AccelerationTime = Parent.MotorControllerState.Device.AccelerationTime;
                ActualData.DecelerationTime = Parent.MotorControllerState.Device.DecelerationTime;
                ActualData.StartingSpeed = Parent.MotorControllerState.Device.StartingSpeed;
            }
        }

        /// <summary>
        /// The constraint ends may come in either order, hence the min and max. For example,
        /// constraints of 30 and 2 give a range from 2 to 30, and a start of 1.5 clears both
        /// positions. A null position compares false, so it never triggers the reset.
        /// </summary>
        private void MakeSurePositionsFitInsideConstraints()
        {
            // YUCK!  Gotta make sure start position is smallest number and end is biggest!
            var maxPosition = Math.Max(Parent.MachineConstraints.StartPosition, Parent.MachineConstraints.EndPosition);
            var minPosition = Math.Min(Parent.MachineConstraints.StartPosition, Parent.MachineConstraints.EndPosition);

            // These are legacy situations that we have to handle
            if (ActualData.StartPosition > maxPosition || ActualData.StartPosition < minPosition ||
                ActualData.EndPosition > maxPosition || ActualData.EndPosition < minPosition)
            {
                ActualData.UpdatePositions(null, null);
            }
        }

        /// <summary>
        /// New data starts with no positions and takes the pre-exercise timer from the
        /// configuration, or 5 when none is set. Both speeds are 100 percent of the controller
        /// maximum, with no pauses.
        /// </summary>
        private LoopingRepSequenceData CreateInitialSequenceData(ExerciseSet set)
        {
            var preExerciseTimer = set.ExerciseConfiguration.PreExerciseTimer ?? 5;
            return new LoopingRepSequenceData(null, preExerciseTimer)
            {
                StartToEndSpeed = MovementSpeed.FromPercentage(100, Parent.MotorControllerValues.MaxScx11Speed.Value),
                EndToStartSpeed = MovementSpeed.FromPercentage(100, Parent.MotorControllerValues.MaxScx11Speed.Value),
                PauseAfterEndPosition = 0m,
                PauseAfterStartPosition = 0m
            };
        }

        /// <summary>
        /// Does nothing when the controller has no device. The previous range is passed only when
        /// both positions are set, along with whether the set already has a confirmed range.
        /// </summary>
        private void ShowSetupPositions()
        {
            if (Parent.MotorControllerState.Device != null)
                {
                    if (SetPositionsViewModel is SetPositionsViewModel vm)
                    {
                        vm.PreviousRange = ActualData?.StartPosition is { } && ActualData?.EndPosition is { }
                            ? new RangeOfMotion(ActualData.StartPosition.Value, ActualData.EndPosition.Value)
                            : null;
                        vm.PreviousRangeWasConfirmed = _exerciseSet.RangeOfMotion2 != null;
                    }
                    SetupPositionsVisible = true;
                }
        }

        /// <summary>
        /// The trip planner is shown only while the parent shows Start and both positions are set.
        /// </summary>
        public bool TripPlannerVisible => Parent.StartVisible && ActualData?.StartPosition != null && ActualData.EndPosition != null;

        /// <summary>
        /// True when the set uses a rep scheme other than Manual and its stored sequence data is
        /// missing or differs from the current data.
        /// </summary>
        public bool ShouldShowComparisonDialog(ExerciseSet set)
        {
            var currentSequenceData = set.ReadSequenceData();
            return set != null && set.RepScheme != null && set.RepScheme != @"Manual" && 
                   (currentSequenceData == null || !currentSequenceData.Equals(ActualData));
        }

        public bool TareInsteadOfCalibrate => false;
    }
}
