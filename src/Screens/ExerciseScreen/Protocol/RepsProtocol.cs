/*
 * Implements a reps protocol, where the parameter is a target count of repetitions from 1 to 99,
 * with a default of 8. While a set runs, each HitPositionRegularPace event from the accumulator
 * counts one rep, and the computed parameter shows progress such as 3/8. During the set, each
 * graphed output point also updates a pace readout against the ghost car. Before a set starts, the
 * helper value instead shows an estimated duration built from the automatic movement mode's
 * looping rep sequence data. It follows the view model's MovementMode, and that mode's data,
 * through PropertyChanged, moves its handlers whenever either object is replaced, and detaches
 * them all in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using Galroza.Data.Domain;
using Galroza.Data.GraphTypes;
using Galroza.GraphMode.Parts;
using Galroza.Model.Wpf;
using Galroza.Screens.ExerciseScreen.MovementMode.Automatic;
using Galroza.Screens.ExerciseScreen.ViewModel;
using Galroza.Services.ForceCell.MotorController.EventStream;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.Util;
using Galroza.Util.Extensions;
using Galroza.Util.Wpf.Extensions;
using Unit = Galroza.Model.Unit;

namespace Galroza.Screens.ExerciseScreen.Protocol
{
    public class RepsProtocol : ProtocolBase, IProtocol
    {
        private const int DefaultNumOfReps = 8;

        private const int MinReps = 1;
        private const int MaxReps = 99;

        private int _currentRep;
        /// <summary>
        /// Passed by reference into the pace calculation, so its value carries over between output
        /// updates.
        /// </summary>
        private int _savedComputedGhostCarIndex;
        private IEventStreamAccumulatorControl Accumulator { get; }
        private AutomaticMode _movementMode;
        private LoopingRepSequenceData _movementModeData;
        public ProtocolType Type { get; } = ProtocolType.Reps;

        public RepsProtocol(
            IExerciseViewModel viewModel,
            IEventStreamAccumulatorControl accumulator,
            bool motorControllerEnabled
        ) : base(viewModel, motorControllerEnabled)
        {
            Accumulator = accumulator;
            Accumulator.OnEventData += AccumulatorOnEventData;
            
            ViewModel.PropertyChanged += ViewModelOnPropertyChanged;
            // Only an automatic mode on a motor control view model is tracked; anything else
            // leaves no mode tracked.
            if (viewModel is MotorControlExerciseViewModel motorViewModel &&
                motorViewModel.MovementMode is AutomaticMode mode)
            {
                MovementMode = mode;
            }
            else
            {
                MovementMode = null;
            }
        }

        private void ViewModelOnPropertyChanged(
            object sender, PropertyChangedEventArgs e
        )
        {
            // Only a movement mode change matters here. The replacement goes through the
            // MovementMode setter, so the handlers move with it.
            if (e.PropertyName != nameof(MotorControlExerciseViewModel.MovementMode))
            {
                return;
            }

            if (sender is MotorControlExerciseViewModel viewModel &&
                viewModel.MovementMode is AutomaticMode mode)
            {
                MovementMode = mode;
            }
            else
            {
                MovementMode = null;
            }
        }

        private void AccumulatorOnEventData(object sender, EventStreamData eventData)
        {
            // Events that arrive while no set is running are not counted.
            if (!IsStarted)
            {
                return;
            }

            if (eventData.Type == MotorControllerEventType.HitPositionRegularPace)
            {
                // Raising ComputedParameter refreshes the progress text, for example from 2/8 to
                // 3/8.
                _currentRep++;
                RaisePropertyChanged(nameof(ComputedParameter));
            }
        }

        protected sealed override void BuildGraphParts()
        {
            var defaultParts = BuildDefaultParts();

            ForceGraphParts = new ObservableCollection<GraphPartBase>
            {
                defaultParts[DefaultProtocolPart.GhostCarForce],
                defaultParts[DefaultProtocolPart.RegularForce],
            };

            AddMotorControlledForceParts(defaultParts);

            OutputGraphParts = new ObservableCollection<GraphPartBase>
            {
                defaultParts[DefaultProtocolPart.GhostCarOutput],
                defaultParts[DefaultProtocolPart.RegularOutput],
            };
        }

        /// <summary>
        /// The step is 1 rep, the large step of 25 is not shown, and the target starts at 8.
        /// </summary>
        protected sealed override void InitAdjustments()
        {
            ShowLargeAdjustment = false;
            SmallAdjustment = 1;
            LargeAdjustment = 25;
            ParameterValue = DefaultNumOfReps;
        }

        public override string FormatParameter(int parameterValue)
        {
            return $"{parameterValue} Reps";
        }

        protected override string ComputeParameter(int parameterValue)
        {
            // Shows progress such as 3/8 during a set, and only the target, 8, before it.
            return IsStarted ? $"{_currentRep}/{parameterValue}" : $"{parameterValue}";
        }

        protected override int DetermineParameterValue(ExerciseSet set)
        {
            // A null set, or a set with another protocol, keeps the current target when it is
            // positive and otherwise uses 8. Only a previous reps set supplies its own count.
            // Example: after a Time set, with 12 already chosen, the target stays 12.
            return set switch
            {
                _ when set?.Protocol != ProtocolType.Reps => ParameterValue > 0 ? ParameterValue : DefaultNumOfReps,
                _ => set.ProtocolParameter
            };
        }

        public bool CanAdjustParameter(string value)
        {
            // Accepts a signed step only if the result stays within 1 to 99. At 99, +1 is refused;
            // at 1, -1 is refused; text that is not an integer is refused.
            return int.TryParse(value, out var i) && ParameterValue + i <= MaxReps &&
                   !(ParameterValue + i < MinReps);
        }

        public void AdjustParameter(string value)
        {
            // There is no range check here. The limits hold only when callers go through
            // CanAdjustParameter first, as the setup command does.
            if (int.TryParse(value, out var i))
            {
                ParameterValue += i;
                UpdateEstimatedTime();
            }
        }

        public void OnPreviousSetChanged(ExerciseSet set)
        {
            // Once a set runs, the target and the graph spans stay as they were.
            if (!IsStarted)
            {
                UpdateParameterFromSet(set);
                // A missing set counts as one minute, and shorter times are raised to one minute:
                // 45 s becomes 1:00, while 2:30 stays 2:30.
                var previousTimeSpan = set?.ElapsedTime ?? TimeSpan.FromMinutes(1);
                ViewModel.GraphParams.TimeSpan = previousTimeSpan.ClampMin(TimeSpan.FromMinutes(1));
                ViewModel.GraphParams.PeaksValleysLargeTimeSpan = previousTimeSpan.ClampMin(TimeSpan.FromMinutes(1));
            }

            GoalValueString = set?.Intensity.ToString("F0") ?? "----";
            // Does nothing unless a set is running.
            UpdateComputedOutputValues(ViewModel.SetValues.Output, ViewModel.SetValues.ElapsedTime);
        }

        public bool IsSetBetter()
        {
            // A tie counts as better.
            return (ViewModel.SetValues.Intensity >= ViewModel.SetValues.PreviousIntensity);
        }

        public override void OnSetStarted()
        {
            // The pace update at the end acts only when IsStarted is true.
            base.OnSetStarted();
            ViewModel.GraphParams.TimeSpan = TimeSpan.FromMinutes(1);
            ViewModel.GraphParams.PeaksValleysLargeTimeSpan = TimeSpan.FromMinutes(1);

            ComputedParameterLabel = "Rep #";
            ComputedHelperValueLabel = "Pace";

            UpdateComputedOutputValues(ViewModel.SetValues.Output, ViewModel.SetValues.ElapsedTime);
        }

        public override void OnCancel()
        {
            base.OnCancel();
            // Resets the count and restores the pre-set labels, so a later start counts from zero.
            _currentRep = 0;
            ComputedParameterLabel = "Reps";
            ComputedHelperValueLabel = "Approx Time";
            RaisePropertyChanged(nameof(ComputedParameter));
        }

        public void OnSelected()
        {
            // Turns off output and time comparison and resets the helper colours that pace updates
            // may have tinted.
            ViewModel.SetValues.CompareOutput = false;
            ViewModel.SetValues.CompareTime = false;
            ComputedHelperValueVisible = true;
            ComputedHelperValueBackgroundColor = Colors.Transparent;
            ComputedHelperValueForegroundColor = GalrozaColors.GalrozaBlackColor;
            ComputedHelperValueLabel = "Approx Time";
            ComputedParameterLabel = "# of Reps";
            UpdateEstimatedTime();
        }

        public void OnPointGraphed(TimeSpanDataPoint point, IEnumerable<TimeSpanDataPoint> collectionAddedTo)
        {
            // Only points added to the output graph collection drive the pace; points added to
            // other collections are ignored.
            if (collectionAddedTo != ViewModel.OutputGraphPoints)
            {
                return;
            }
            
            // The point's value is used as the running total and stored as cumulative output under
            // index 0.
            var sum = point.Value;
            ViewModel.SetCumulativeOutput(0, sum);
            UpdateComputedOutputValues(sum, ViewModel.SetValues.ElapsedTime);
        }

        private void UpdateComputedOutputValues(double currentOutput, TimeSpan currentTime)
        {
            if (!IsStarted)
            {
                return;
            }

            this.UpdateOutputPaceValues(currentOutput, currentTime, ref _savedComputedGhostCarIndex);
        }

        public TimeSpan CalculatePostWorkoutTimeSpan()
        {
            return ViewModel.SetValues.ElapsedTime;
        }
        
        public override void Dispose()
        {
            // Detaches from the accumulator, the mode and the data, so none of them call into this
            // protocol after disposal.
            base.Dispose();
            
            Accumulator.OnEventData -= AccumulatorOnEventData;
            if (_movementMode != null)
            {
                _movementMode.PropertyChanged -= MovementModeOnPropertyChanged;
            }

            if (MovementModeData != null)
            {
                MovementModeData.PropertyChanged -= MovementModeDataOnPropertyChanged;
            }
        }

        public void OnSave(ExerciseSet exerciseSet) { }

        private AutomaticMode MovementMode
        {
            get => _movementMode;
            // The old mode's handler and its data's handler are removed before the swap. The data
            // is replaced only when the new mode carries LoopingRepSequenceData.
            set
            {
                if (_movementMode != null)
                {
                    _movementMode.PropertyChanged -= MovementModeOnPropertyChanged;
                    if (MovementModeData != null)
                    {
                        MovementModeData.PropertyChanged -= MovementModeDataOnPropertyChanged;
                    }
                }

                _movementMode = value;
                if (_movementMode != null)
                {
                    _movementMode.PropertyChanged += MovementModeOnPropertyChanged;
                    if (MovementMode.Data is LoopingRepSequenceData loopingRepSequenceData)
                    {
                        MovementModeData = loopingRepSequenceData;
                    }
                }
            }
        }

        private void MovementModeDataOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateEstimatedTime();
        }

        private LoopingRepSequenceData MovementModeData
        {
            get => _movementModeData;
            // Moves the handler from the old data to the new data and recomputes the estimate at
            // once when new data is set.
            set
            {
                if (_movementModeData != null)
                {
                    _movementModeData.PropertyChanged -= MovementModeDataOnPropertyChanged;
                }

                _movementModeData = value;

                if (_movementModeData != null)
                {
                    _movementModeData.PropertyChanged += MovementModeDataOnPropertyChanged;
                    UpdateEstimatedTime();
                }
            }
        }

        private void MovementModeOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any change on the mode recomputes the estimate, but only before a set starts.
            if (IsStarted || MovementMode == null)
            {
                return;
            }

            UpdateEstimatedTime();
        }

        private void UpdateEstimatedTime()
        {
            // During a set the helper shows pace instead, so the estimate must not overwrite it.
            if (IsStarted)
            {
                return;
            }
            
            ComputedHelperValueBackgroundColor = Colors.Transparent;
            ComputedHelperValueForegroundColor = GalrozaColors.GalrozaBlackColor;

            // Without both positions there is no known distance, so ---- is shown.
            if ((MovementModeData?.StartPosition == null) || (!MovementModeData.EndPosition.HasValue))
            {
                ComputedHelperValue = "----";
                return;
            }

            // Distance of one pass, whichever way it runs.
            var length = Math.Abs(MovementModeData.StartPosition.Value - MovementModeData.EndPosition.Value);

            // Times the pass from start to end at StartToEndSpeed; the next call times the return
            // pass at EndToStartSpeed over the same distance.
            var singlePassTime = SpeedCalculations.CalculateTimeForSpeed(
                length,
                MovementModeData.AccelerationTime,
                MovementModeData.DecelerationTime,
                MovementModeData.StartingSpeed.InchesPerSecond,
                MovementModeData.StartToEndSpeed.InchesPerSecond
            ).time;

            var doublePassTime = SpeedCalculations.CalculateTimeForSpeed(
                length,
                MovementModeData.AccelerationTime,
                MovementModeData.DecelerationTime,
                MovementModeData.StartingSpeed.InchesPerSecond,
                MovementModeData.EndToStartSpeed.InchesPerSecond
            ).time;

            // Each rep costs both passes, both pauses and 0.5 s, and the pause after the start
            // position is subtracted once for the last rep. Example: passes of 2 s each, pauses of
            // 1 s each and 8 reps give (2+2+1+1+0.5)*8-1 = 51 s, shown as 0:51.
            var estimatedTime = TimeSpan.FromSeconds(
                (double) ((singlePassTime + doublePassTime +
                           MovementModeData.PauseAfterEndPosition +
                           MovementModeData.PauseAfterStartPosition + 0.5m) * ParameterValue -
                          MovementModeData.PauseAfterStartPosition)
            );

            ComputedHelperValue = estimatedTime.ToString(@"m\:ss");
        }
    }
}
