/*
 * Runs a movement mode that holds a start and end position in StaticModeData, lets the user set
 * them through a positions dialog, and drives the motor around the set lifecycle.
 * InitDeviceRelatedValues stores the exercise set, loads the data and adopts a matching stored
 * range. It then builds the trip planner and positions view models and moves to the pre-exercise
 * position. Most later members read the stored set or those view models, so it has to run first.
 * While a set runs, an async loop re-arms the dead-man wait switch every 3 seconds until a stop,
 * start, cancel or Dispose clears its flag. Changes on the parent and on the data are forwarded as
 * binding notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Data.Domain;
using Galroza.Data.Extensions;
using Galroza.Data.Services;
using Galroza.Screens.ExerciseScreen.SetPositions;
using Galroza.Screens.ExerciseScreen.ViewModel;
using Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.GameController.Common;
using Galroza.Util.Exceptions;
using Galroza.Util.Extensions;
using Galroza.Util.Wpf.Extensions;
using Newtonsoft.Json;
using ExerciseConfiguration = Galroza.Data.Domain.ExerciseConfiguration;

namespace Galroza.Screens.ExerciseScreen.MovementMode.Static
{
    public partial class StaticMode : IMovementMode, IHookedMovementMode, IUnderstandsComparisons

    {
        /// <summary>
        /// When the parent's protocol is not in this list, InitDeviceRelatedValues falls back to
        /// Static.
        /// </summary>
        public IReadOnlyList<ProtocolType> ProtocolsAllowed { get; } = new ObservableCollection<ProtocolType>{ProtocolType.Static, ProtocolType.EnduranceRF, ProtocolType.PoundsOnDisplay};
        public string Name { get; } = "Static";
        private StaticModeData _actualData;
        private bool _setupPositionsVisible;
        private object _mcSetupViewModel;
        private SetStaticPositionViewModel _setPositionsViewModel;
        /// <summary>
        /// The loop tests this flag before each pass, so clearing it ends the loop after the
        /// current 3-second wait at the latest.
        /// </summary>
        private bool _deadManLooping;
        /// <summary>
        /// This is the set from the last InitDeviceRelatedValues call. The stop and cancel moves,
        /// the checklist predicates and the positions dialog all read it.
        /// </summary>
        private ExerciseSet _exerciseSet;



        public StaticMode(IMovementModeCompatible parent)
        {
            this.Parent = parent;
            // This subscription is removed again in Dispose.
            this.Parent.PropertyChanged += this.ParentViewModelOnPropertyChanged;
            this.NotifyPropertyChanged("TripPlannerVisible");
            this.MotorHandler = parent.MotorHandler;
        }

        private void ParentViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var property = args.PropertyName;
            // TripPlannerVisible depends on Parent.StartVisible, so a change there must reach
            // bindings too.
            if (property == nameof(this.Parent.StartVisible))
            {
                this.NotifyPropertyChanged("TripPlannerVisible");
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private IMovementModeCompatible Parent { get; }

        private StaticModeData ActualData
        {
            get => _actualData;
            // The listener moves from the old instance to the new one, so only the current data
            // raises notifications. Data is raised too because it returns this field.
            set
            {
                this.RemovePropertyChangedListener(_actualData, ActualDataOnPropertyChanged);
                _actualData = value;
                this.AddPropertyChangedListener(_actualData, ActualDataOnPropertyChanged);
                NotifyPropertyChanged(nameof(this.ActualData));
                NotifyPropertyChanged(nameof(this.Data));
            }
        }

        private void ActualDataOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any data change may touch the start or end position, so visibility is re-raised for
            // every property.
            this.NotifyPropertyChanged("TripPlannerVisible");
            if (e.PropertyName == nameof(StaticModeData.PreExerciseTimer))
            {
                this.NotifyPropertyChanged(nameof(this.PreExerciseTimer));
            }
        }

        internal static IMovementMode Parse(string schemeName, IMovementModeCompatible parentViewModel)
        {
            // The scheme name is the type name "StaticModeData", which is the same string
            // SaveDataToSet writes.
            if (schemeName != nameof(StaticModeData))
            {
                return null;
            }

            return new StaticMode(parentViewModel);
        }

        private void AddPropertyChangedListener(INotifyPropertyChanged inpcInstance, PropertyChangedEventHandler handler)
        {
            if (inpcInstance != null)
            {
                inpcInstance.PropertyChanged += handler;
            }
        }

        private void RemovePropertyChangedListener(INotifyPropertyChanged inpcInstance, PropertyChangedEventHandler propertyChangedEventHandler)
        {
            if (inpcInstance != null)
            {
                inpcInstance.PropertyChanged -= propertyChangedEventHandler;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IStartEndPosition Data => this.ActualData;

        public bool SpeedVisible => this.SetupPositionsVisible;

        /// <summary>
        /// The planner shows only when the parent shows Start and both positions are set.
        /// </summary>
        public bool TripPlannerVisible
            => this.Parent.StartVisible &&
               this.ActualData?.StartPosition != null &&
               this.ActualData?.EndPosition != null;

        public object TripPlannerViewModel
        {
            get => _mcSetupViewModel;
            private set
            {
                _mcSetupViewModel = value;
                NotifyPropertyChanged(nameof(TripPlannerViewModel));
            }
        }

        /// <summary>
        /// Before any data is loaded, this falls back to 5.
        /// </summary>
        public int PreExerciseTimer => this.ActualData?.PreExerciseTimer ?? 5;

        public object SetPositionsViewModel
        {
            get => _setPositionsViewModel;
            private set
            {
                RemovePositionsViewModelEventListeners(_setPositionsViewModel);
                // Any non-null value must be a SetStaticPositionViewModel or the cast throws. The
                // Configured and Cancelled handlers move with the value.
                _setPositionsViewModel = (SetStaticPositionViewModel) value; 
                AddPositionsViewModelEventListeners(_setPositionsViewModel);
                this.NotifyPropertyChanged(nameof(this.SetPositionsViewModel));
            }
        }

        public void SaveDataToSet(ExerciseSet set)
        {
            set.RepScheme = nameof(StaticModeData);
            // This serializes the current StaticModeData instance that Data returns.
            set.SerializedRepSchemeData = JsonConvert.SerializeObject(this.Data);
        }

        public void OnSetStarted()
        {
            Parent.Accumulator.StartAccumulating();
            this.StartDeadManWaitLoop();
        }

        private void StartDeadManWaitLoop()
        {
            _deadManLooping = true;
            DeadManWaitLoop();
        }

        /// <summary>
        /// This method is async void, so the caller continues at the first await. Each pass arms
        /// the switch with 3 and then waits 3 seconds, which re-arms it for as long as the flag
        /// stays true.
        /// </summary>
        private async void DeadManWaitLoop()
        {
            while (_deadManLooping)
            {
                MotorHandler.SetupDeadManWaitSwitch(3);
                await Task.Delay(TimeSpan.FromSeconds(3));
            }
        }

        private void StopDeadManWaitLoop()
        {
            // Clearing the flag stops further re-arming, and the kill call ends the switch that is
            // already armed.
            _deadManLooping = false;
            MotorHandler.KillDeadManWaitSwitch();
        }

        public void OnSetStarting()
        {
            this.StopDeadManWaitLoop();
            this.MotorHandler.StopTheMotor();
            this.MotorHandler.CancelAnyPendingMoves();
        }

        /// <summary>
        /// This stops the loop and the motor in the same way as OnSetStarting, then moves to the
        /// start position. The callback runs only once that position is reached.
        /// </summary>
        public Task BeforeSetStarting(Action toDoWhenReady)
        {
            this.StopDeadManWaitLoop();
            this.MotorHandler.StopTheMotor();
            this.MotorHandler.CancelAnyPendingMoves();
            return this.MoveToStartingPosition(toDoWhenReady);
        }

        public void OnSetStopping()
        {
            this.StopDeadManWaitLoop();
            this.MotorHandler.StopTheMotor();
        }

        private async Task MoveToStartingPosition(Action toDoAfterInStartPosition)
        {
            this.MotorHandler.StopTheMotor();
            // This reads StartPosition.Value, so a start position must be set, which IsReady also
            // requires.
            if (this.MotorHandler.NeedsToMove(this.ActualData.StartPosition.Value))
            {
                MotorHandler.PrepareToMove();
                // The message uses two decimals, so a start of 12.3 shows "Moving to Position
                // 12.30\"".
                var completed = await
                    MotorHandler.MoveTheMotor(this.ActualData.StartPosition.Value, 50,
                        $"Moving to Position {this.ActualData.StartPosition.Value:F2}\"",
                        CancellationToken.None, false);
                // An incomplete move returns early and the callback is skipped.
                if (!completed) return;
            }

            toDoAfterInStartPosition.Invoke();
        }

        public Task OnSetStopped()
        {
            // MovementModeUtils decides the target and whether to move at once, from the stored
            // set and the parent's motor controller values.
            var moveImmediately = MovementModeUtils.ShouldMoveImmediately(_exerciseSet);
            var postExercisePosition = MovementModeUtils.PostExercisePosition(_exerciseSet, this.Parent.MotorControllerValues);
            return MovementModeUtils.MoveToPositionIntelligently(moveImmediately, postExercisePosition, MotorHandler, _exerciseSet.ExerciseConfiguration.MovingAwayMessage);
        }

        public void OnCancelling()
        {
            this.StopDeadManWaitLoop();
            this.MotorHandler.StopTheMotor();
        }

        public Task OnCancelled()
        {
            var moveImmediately = MovementModeUtils.ShouldMoveImmediately(_exerciseSet);
            // This works like OnSetStopped but targets the position for a cancelled set.
            var position = MovementModeUtils.CanceledPosition(_exerciseSet, this.Parent.MotorControllerValues);
            return MovementModeUtils.MoveToPositionIntelligently(moveImmediately, position, MotorHandler, _exerciseSet.ExerciseConfiguration.MovingAwayMessage);
        }

        public Task OnPreExerciseCountdownCancelled()
        {
            return MovementModeUtils.MoveToPreExerciseCountdownCanceledPosition(_exerciseSet, MotorHandler);
        }

        public bool IsReady()
        {
            return this.ActualData?.StartPosition != null && this.ActualData?.EndPosition != null;
        }

        private void InitStaticData(ExerciseSet set)
        {
            // Priority order: the set's own saved data, then its comparison set's data, then fresh
            // data with the configured timer.
            var staticModeData = set.ReadStaticData()
                                 ?? set.ComparisonSet?.ReadStaticData()
                                 ?? CreateInitialStaticData(set);
            this.ActualData = staticModeData;
        }

        private StaticModeData CreateInitialStaticData(ExerciseSet set)
        {
            // A null configured timer becomes 5, which matches the PreExerciseTimer fallback.
            var preExerciseTimer = set.ExerciseConfiguration.PreExerciseTimer ?? 5;
            return new StaticModeData(null, preExerciseTimer: preExerciseTimer);
        }

        public async Task InitDeviceRelatedValues(ExerciseSet set, bool useProtocolFromSet = false)
        {
            _exerciseSet = set;

            // The dialog is closed before the data and view models are replaced.
            this.HidePositionsDialog();

            // A set's protocol is applied as-is. Otherwise an allowed protocol is kept and any
            // other one becomes Static.
            if (useProtocolFromSet)
                this.Parent.SetProtocol(set.Protocol);
            else if (!ProtocolsAllowed.Contains(this.Parent.Protocol.Type))
                this.Parent.SetProtocol(ProtocolType.Static);

            this.InitStaticData(set);

            // This must follow InitStaticData because it reads the loaded positions and may snap
            // them to a stored range.
            this.InitRangeOfMotion(set);

            // The setup view model shares the same ActualData instance and opens the positions
            // dialog through ShowSetupPositions.
            this.TripPlannerViewModel = new StaticSetupViewModel(this.ActualData, this.ShowSetupPositions);

            // The last argument is true when the parent has no stored static ranges.
            this.SetPositionsViewModel = new SetStaticPositionViewModel(this.Parent.MotorControllerState, this.Parent.MotorControllerState.Device, this.Parent.ControllerEvents, this.Parent.PositionSource, Parent.MachineConstraints, !Parent.HasExistingRanges(Galroza.Data.Services.RangeType.Static));
            this.NotifyPropertyChanged(nameof(this.TripPlannerVisible));

            // The move is awaited before the protocol table is hidden. Manual mode shows the table
            // in the same state.
            await MovementModeUtils.MoveToPreExercisePosition(set, this.Parent.ExerciseState, this.Parent.PositionSource, this.MotorHandler);
            if (this.Parent.ExerciseState is BeforeExerciseState)
            {
                this.Parent.ProtocolTableVisible = false;
            }

        }

        private void InitRangeOfMotion(ExerciseSet set)
        {
            // Ranges are adopted only before the exercise starts.
            if (!(this.Parent.ExerciseState is BeforeExerciseState)) return;

            // A comparison set with a static range gives that same range object to this set.
            if (set.ComparisonSet?.RangeOfMotion2?.RangeType == RangeType.Static.Description())
            {
                set.RangeOfMotion2 = set.ComparisonSet.RangeOfMotion2;
            }

            // The method stops when there is no comparison set, or when the comparison already has
            // a range. A non-static range is not adopted.
            if (set.ComparisonSet == null || set.ComparisonSet.RangeOfMotion2 != null) return;

            var startPosition = this.ActualData.StartPosition;
            if (startPosition == null) return;

            var endPosition = this.ActualData.EndPosition;
            if (endPosition == null) return;

            // The parent's stored static ranges are matched against both positions. The first
            // match becomes the set's range, and the positions snap to its exact ends.
            var existingRanges = this.Parent.MatchingRanges(Galroza.Data.Services.RangeType.Static, startPosition.Value, endPosition.Value);
            if (!existingRanges.Any()) return;


            var useThisRange = existingRanges.First();

            set.RangeOfMotion2 = useThisRange;

            this.ActualData.StartPosition = ChoosePositionInExistingRange(startPosition.Value, useThisRange);
            this.ActualData.EndPosition = ChoosePositionInExistingRange(endPosition.Value, useThisRange);
        }

        private static decimal ChoosePositionInExistingRange(decimal actualPosition, RangeOfMotion2 useThisRange)
        {
            // This returns whichever range end lies within 0.05 of the position, checking the
            // start first. For a range from 10.00 to 20.00, 10.03 gives 10.00 and 19.96 gives
            // 20.00, while 15 throws.
            if (useThisRange.StartPosition >= actualPosition - .05M &&
                useThisRange.StartPosition <= actualPosition + .05M)
                return useThisRange.StartPosition;

            if (useThisRange.EndPosition >= actualPosition - .05M &&
                useThisRange.EndPosition <= actualPosition + .05M)
                return useThisRange.EndPosition;

            throw new ShouldNeverHappenException(
                $"Position: {actualPosition:F2} does not match up with Start: {useThisRange.StartPosition:F2} *or* End: {useThisRange.EndPosition:F2} but it should!");
        }

        public void AddChecklistItems(Checklist checklist)
        {
            // Both checklist items open the positions dialog when acted on.
            var confirmPositionItem = new ChecklistItem(
                "Confirm Position", 
                RangeIsConfirmedOrNoRangeAtAll, 
                true,
                ShowSetupPositions);
            checklist.AddItem(confirmPositionItem);
            var setPositionItem = new ChecklistItem(
                "Set Position", 
                IsRangeOfMotionSetup,
                false,
                ShowSetupPositions);
            checklist.AddItem(setPositionItem);
        }

        public void EstopStatusChanged(EstopStatus newStatus)
        {
            // While the dialog is shown, any status other than Disengaged closes it.
            if (this.SetupPositionsVisible && newStatus != EstopStatus.Disengaged)
            {
                this.HidePositionsDialog();
            }
        }

        /// <summary>
        /// A range counts as set up only when both positions exist and the set holds a range of
        /// motion.
        /// </summary>
        private bool IsRangeOfMotionSetup()
            => this.ActualData?.StartPosition != null &&
               this.ActualData?.EndPosition != null &&
               this._exerciseSet?.RangeOfMotion2 != null;

        /// <summary>
        /// True in the beginning because no marker positions have been set at all
        /// True after positions are confirmed
        /// False only after changed, but not confirmed.
        /// </summary>
        private bool RangeIsConfirmedOrNoRangeAtAll() 
            => (this.ActualData?.StartPosition != null && this.ActualData?.EndPosition != null && this._exerciseSet?.RangeOfMotion2 != null) ||
               ((this.ActualData?.StartPosition == null || this.ActualData?.EndPosition == null));

        private void AddPositionsViewModelEventListeners(SetStaticPositionViewModel viewModel)
        {
            // This guards the first assignment, when the old view model is still null.
            if (viewModel == null) return;

            viewModel.Configured += this.OnPositionsConfigured;
            viewModel.Cancelled += this.OnPositionsCancelled;
        }

        private void HidePositionsDialog()
        {
            this.SetupPositionsVisible = false;
        }

        private void RemovePositionsViewModelEventListeners(SetStaticPositionViewModel viewModel)
        {
            if (viewModel == null) return;

            viewModel.Configured -= this.OnPositionsConfigured;
            viewModel.Cancelled -= this.OnPositionsCancelled;
        }

        private void OnPositionsCancelled(object sender, EventArgs e)
        {
            this.HidePositionsDialog();
        }

        private void OnPositionsConfigured(object sender, PositionsSetEventArgs e)
        {
            // The steps run in order: hide the dialog and copy in the new positions, persist them,
            // re-check whether the set can start, and refresh the checklist and trip planner. The
            // motor then moves to the post-set position after a 1-second delay. Because this is
            // async void, exceptions are caught here and passed to the parent's
            // NotifyExceptionAction.
            async void Action()
            {
                try
                {
                    this.HidePositionsDialog();
                    this.UpdatePositionData(e);
                    await this.SavePositionToDatabase();
                    await Parent.CheckIfCanStart();
                    Parent.UpdateChecklist();
                    this.NotifyPropertyChanged(nameof(this.TripPlannerVisible));
                    // The post-set position is computed from the just-updated positions, so the
                    // data update has to come first.
                    var postSetPosition = CalculatePostSetPositionsPosition(this.ActualData.StartPosition.Value, this.ActualData.EndPosition.Value, Parent.MotorControllerValues.HomePosition, _exerciseSet.ExerciseConfiguration);
                    await this.MotorHandler.DelayedMoveTo(postSetPosition, TimeSpan.FromSeconds(1), $"Moving to Position {postSetPosition:F2}\"", false);
                }
                catch (Exception ex)
                {
                    this.Parent.NotifyExceptionAction?.Invoke("Got an exception when handling the results of positions being configured", ex);
                }
            }

            new System.Action(Action).RunOnDispatcherAsync(false);
        }

        private static decimal CalculatePostSetPositionsPosition(decimal startPosition, decimal endPosition, decimal retractedPosition, ExerciseConfiguration exerciseConfig)
        {
            // A configured PostSetPositionsPosition wins. Otherwise MotorHandler.ClosestTo picks a
            // value from the home position and the two ends.
            return exerciseConfig.PostSetPositionsPosition ?? MotorHandler.ClosestTo(retractedPosition, startPosition, endPosition);
        }

        private void UpdatePositionData(PositionsSetEventArgs e)
        {
            this.ActualData.UpdatePositions(e.RangeOfMotion.StartPosition, e.RangeOfMotion.EndPosition);
        }

        public void Dispose()
        {
            // Dispose stops the loop, drops every subscription this class added, detaches from the
            // motor handler and disposes any child view models that are disposable.
            this.StopDeadManWaitLoop();
            this.Parent.PropertyChanged -= this.ParentViewModelOnPropertyChanged;
            this.RemovePropertyChangedListener(this._actualData, this.ActualDataOnPropertyChanged);
            this.MotorHandler.MovementModeDetached();
            this.RemovePositionsViewModelEventListeners(this._setPositionsViewModel);
            (this.SetPositionsViewModel as IDisposable)?.Dispose();
            (this.TripPlannerViewModel as IDisposable)?.Dispose();
        }



        public bool SetupPositionsVisible
        {
            get => _setupPositionsVisible;
            private set
            {
                _setupPositionsVisible = value;
                if (value)
                {
                    // Showing the dialog first prepares the view model with the exercise
                    // configuration. This needs both the view model and the set from
                    // InitDeviceRelatedValues.
                    this._setPositionsViewModel.PrepareToShowForExercise(this._exerciseSet.ExerciseConfiguration);
                }

                NotifyPropertyChanged(nameof(SetupPositionsVisible));
                // SpeedVisible mirrors this value, so it is raised as well.
                NotifyPropertyChanged(nameof(SpeedVisible));
            }
        }

        private MotorHandler MotorHandler { get; }

        private void ShowSetupPositions()
        {
            // Without a connected device, the dialog is not opened.
            if (this.Parent.MotorControllerState.Device == null) return;

            if (this.SetPositionsViewModel is SetStaticPositionViewModel setPositionsViewModel)
            {
                // A previous range is passed only when both positions are set. It counts as
                // confirmed when the set holds a range of motion.
                setPositionsViewModel.PreviousRange = this.ActualData?.StartPosition == null || this.ActualData?.EndPosition == null
                    ? null
                    : new RangeOfMotion(this.ActualData.StartPosition.Value, this.ActualData.EndPosition.Value);

                setPositionsViewModel.PreviousRangeWasConfirmed = this._exerciseSet.RangeOfMotion2 != null;
            }             

            this.SetupPositionsVisible = true;
        }

        /// <summary>
        /// Unlike manual mode, this also returns false when the set's saved static data equals the
        /// current data.
        /// </summary>
        public bool ShouldShowComparisonDialog(ExerciseSet set)
        {
            var setStaticModeData = set.ReadStaticData();

            return
                set != null &&
                set.RepScheme != null &&
                set.RepScheme != "Manual" &&
                !(setStaticModeData?.Equals(this.ActualData) ?? false);
        }

        /// <summary>
        /// Static mode calibrates rather than tares.
        /// </summary>
        public bool TareInsteadOfCalibrate => false;
    }
}
