/*
 * Runs a timed exercise set: the user picks a countdown length in seconds, the screen shows time
 * left and output pace as points arrive, and the set finishes once elapsed time reaches that
 * length. ParameterValue notifications caught by the class's own PropertyChanged handler resize
 * the graph window. Previous-set changes seed the timer and goal. Each output point refreshes the
 * display, plays a one-time ten-second cue and may end the set, and saving trims the results to
 * the timer. TimeRemaining ties these paths together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Media;
using System.Windows;
using Galroza.Data.Domain;
using Galroza.Data.GraphTypes;
using Galroza.GraphMode.Parts;
using Galroza.Model.Wpf;
using Galroza.Screens.ExerciseScreen.ViewModel;
using Galroza.Services.FilePaths;
using Galroza.Services.ForceCell;
using Galroza.Services.ForceCell.Util;
using Galroza.Util.Extensions;
using Galroza.Util.Wpf.Extensions;

namespace Galroza.Screens.ExerciseScreen.Protocol
{
    public class CountdownProtocol : ProtocolBase, IProtocol, IDisposable, IAdjustProtocolParameter
    {
        #region Constants
        /// <summary>
        /// Timer bounds in seconds: CanAdjustParameter and the previous-set branch of
        /// DetermineParameterValue hold the timer to 5..300, and InitAdjustments starts it at 120.
        /// </summary>
        private const int DefaultTimer = 120;
        private const int MaxAllowedTime = 300;
        private const int MinAllowedTime = 5;
        #endregion

        #region Private fields
        private readonly SoundPlayer _tenSecondsPlayer;
        /// <summary>
        /// Positions passed by ref to the pace and output helpers and kept between calls; nothing
        /// in this class resets them.
        /// </summary>
        private int _savedComputedGhostCarIndex;
        private int _savedComputedCurrentIndex;
        #endregion

        #region Constructor
        public CountdownProtocol(IExerciseViewModel viewModel, bool motorControllerEnabled)
            : base(viewModel, motorControllerEnabled, false)
        {
            // Loading starts asynchronously, so construction does not wait on the file.
            _tenSecondsPlayer = new SoundPlayer(Paths.ApplicationPath + "\\Media\\TenSecondsLeft.wav");
            _tenSecondsPlayer.LoadAsync();
            PropertyChanged += OnPropertyChanged;
        }
        #endregion

        private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case nameof(IProtocol.ParameterValue):
                    OnParameterChanged();
                    break;
            }
        }

        private void OnParameterChanged()
        {
            // The window runs 5 s past the timer, so a 120 s timer gives 125 s and the end line at
            // TimerSecondsAsSpan sits inside it.
            ViewModel.GraphParams.TimeSpan = TimerSecondsAsSpan + TimeSpan.FromSeconds(5);
            ViewModel.GraphParams.PeaksValleysLargeTimeSpan = ViewModel.GraphParams.TimeSpan.ClampMax(TimeSpan.FromMinutes(1));
            // TimerSecondsAsSpan has no setter, so this notification is what moves the end lines
            // bound to it.
            RaisePropertyChanged(nameof(TimerSecondsAsSpan));
        }

        #region IProtocol members
        /// <summary>
        /// Goal text always follows the new set, but the timer is reseeded only while no set is
        /// running, so the countdown cannot change mid-set.
        /// </summary>
        public void OnPreviousSetChanged(ExerciseSet set)
        {
            GoalValueString = DetermineGoalValue(set);

            if (!IsStarted)
            {
                UpdateParameterFromSet(set);
                // Called directly so the graph window matches the reseeded timer whether or not a
                // ParameterValue notification arrived.
                OnParameterChanged();
                ComputedHelperValue = GoalValueString;
            }

            UpdateComputedOutputValues(ViewModel.SetValues.Output, ViewModel.SetValues.ElapsedTime);
        }

        /// <summary>
        /// Picks the timer: no set or a transient set keeps the current value, and a non-transient
        /// countdown set reuses its stored parameter. Any other set gives its elapsed seconds
        /// truncated and clamped to 5..300, e.g. 3.7 s becomes 5, 87.9 s becomes 87 and 412 s
        /// becomes 300.
        /// </summary>
        protected override int DetermineParameterValue(ExerciseSet set)
        {
            // Give default
            if (set == null)
            {
                return ParameterValue;
            }

            // Load from session
            if (set.Protocol == ProtocolType.Countdown && !set.IsTransient())
            {
                return set.ProtocolParameter;
            }

            // For brand new set
            if (set.IsTransient())
            {
                return ParameterValue;
            }

            // For populating from previous set
            var previousSetSeconds = (int)set.ElapsedSeconds;
            if (previousSetSeconds < MinAllowedTime)
            {
                return MinAllowedTime;
            }
            else if (previousSetSeconds > MaxAllowedTime)
            {
                return MaxAllowedTime;
            }
            else
            {
                return previousSetSeconds;
            }
        }

        /// <summary>
        /// A null set yields the "----" placeholder; otherwise the output is rounded to a whole
        /// number.
        /// </summary>
        private static string DetermineGoalValue(ExerciseSet set)
        {
            // Load from previous set
            return set?.Output.ToString("F0") ?? "----";
        }


        /// <summary>
        /// Needs both a full timer run and output at least equal to the previous set's; an early
        /// stop never counts, and a tie does.
        /// </summary>
        public bool IsSetBetter()
        {
            return ViewModel.SetValues.ElapsedTime >= TimerSecondsAsSpan &&
                   ViewModel.SetValues.Output >= ViewModel.SetValues.PreviousOutput;
        }
        #endregion

        public TimeSpan TimerSecondsAsSpan => TimeSpan.FromSeconds(ParameterValue);
        public ProtocolType Type => ProtocolType.Countdown;

        #region IOnSelectedProtocol implementation
        public void OnSelected()
        {
            ViewModel.SetValues.CompareOutput = true;
            ViewModel.SetValues.CompareTime = false;

            ComputedHelperValueVisible = false;
            ComputedParameterLabel = "Timer";
            ComputedHelperValueLabel = "Output Goal";
        }
        #endregion

        #region IAdjustable implementation

        /// <summary>
        /// Mirrors AdjustParameter's snapping: off a multiple of SmallAdjustment, the step starts
        /// from the multiple below. For example, 123 with +5 checks 120 + 5 = 125 ≤ 300 and passes,
        /// and 123 with -120 checks 0 ≥ 5 and is refused. Unparseable text leaves intValue at 0 and
        /// fails on success.
        /// </summary>
        public bool CanAdjustParameter(string value)
        {
            var success = int.TryParse(value, out var intValue);

            var percentOver = ParameterValue % SmallAdjustment != 0;
            if (intValue > 0 && percentOver)
            {
                // If we are between the smalladjustment, don't add more than is needed
                return success && ParameterValue - ParameterValue % SmallAdjustment + intValue <= MaxAllowedTime;
            }
            else if (intValue < 0 && percentOver)
            {
                // If we are between the smalladjustment, don't add more than is needed
                return success && ParameterValue - ParameterValue % SmallAdjustment + intValue >= MinAllowedTime;
            }

            // On a multiple, the plain sum must stay within 5..300; 295 + 30 = 325 is refused.
            return success && ParameterValue + intValue <= MaxAllowedTime && !(ParameterValue + intValue < MinAllowedTime);
        }

        /// <summary>
        /// Realigns to multiples of SmallAdjustment: 123 becomes 125 with +5 and 115 with -5. The
        /// range is held by CanAdjustParameter, not here.
        /// </summary>
        public void AdjustParameter(string value)
        {
            if (int.TryParse(value, out var intValue))
            {
                var percentOver = ParameterValue % SmallAdjustment;
                if (percentOver != 0)
                {
                    ParameterValue = ParameterValue - percentOver + intValue;
                }
                else
                {
                    ParameterValue += intValue;
                }
            }
        }
        #endregion

        /// <summary>
        /// Both graphs get an end line at TimerSecondsAsSpan, and the output graph also gets a
        /// horizontal goal line at SetValues.PreviousOutput. The four keys read here are ones
        /// DefaultProtocolParts.Build fills in either motor-controller mode.
        /// </summary>
        protected sealed override void BuildGraphParts()
        {
            var partList = BuildDefaultParts();

            ForceGraphParts = new ObservableCollection<Galroza.GraphMode.Parts.GraphPartBase> {
                BuildVerticalLine(
                    true,
                    GalrozaColors.TheEndBrush,
                    this,
                    nameof(TimerSecondsAsSpan),
                    5,
                    3
                ),
                partList[DefaultProtocolPart.GhostCarForce],
                partList[DefaultProtocolPart.RegularForce]
            };
            AddMotorControlledForceParts(partList);

            OutputGraphParts = new ObservableCollection<GraphPartBase>
            {
                BuildVerticalLine(
                    true,
                    GalrozaColors.TheEndBrush,
                    this,
                    nameof(TimerSecondsAsSpan),
                    5,
                    3
                ),
                partList[DefaultProtocolPart.GhostCarOutput],
                BuildHorizontalLine(
                    false,
                    GalrozaColors.GoalLineBrush,
                    ViewModel.SetValues,
                    nameof(ViewModel.SetValues.PreviousOutput),
                    8,
                    4
                ),
                partList[DefaultProtocolPart.RegularOutput]
            };
        }

        protected sealed override void InitAdjustments()
        {
            ShowLargeAdjustment = true;
            SmallAdjustment = 5;
            LargeAdjustment = 30;
            ParameterValue = DefaultTimer;
        }

        #region ProtocolBase overrides

        /// <summary>
        /// 125 becomes "2:05"; the 300 s cap keeps the minute to one digit.
        /// </summary>
        public override string FormatParameter(int parameter)
        {
            var ts = TimeSpan.FromSeconds(parameter);
            return ts.ToString("m\\:ss");
        }
        
        /// <summary>
        /// Ignores its argument and formats TimeRemaining; under 10 s truncated hundredths appear,
        /// e.g. 7.456 s becomes "0:07.45".
        /// </summary>
        protected override string ComputeParameter(int parameterValue)
        {
            var remaining = TimeRemaining;
            if (remaining.TotalSeconds >= 10)
            {
                return remaining.ToString("m\\:ss");
            }
            else
            {
                return remaining.ToString("m\\:ss\\.ff");
            }
        }

        /// <summary>
        /// Moves the display from setup to running: labels become time left and pace, and the cue
        /// flag is cleared so the cue can play once in this set.
        /// </summary>
        public override void OnSetStarted()
        {
            base.OnSetStarted();
            ViewModel.GraphParams.CurrentTimeColumn = ViewModel.GraphParams.NumColumns;
            ViewModel.GraphParams.CurrentTimeColumnSmall = ViewModel.GraphParams.NumColumnsSmall;
            TenSecondsLeftPlayed = false;
            ComputedParameterLabel = "Time Left";
            ComputedHelperValueLabel = "Pace";
            ComputedHelperValueVisible = true;
            ViewModel.GraphParams.PeaksValleysLargeTimeSpan = ViewModel.GraphParams.TimeSpan.ClampMax(TimeSpan.FromMinutes(1));

            UpdateComputedOutputValues(ViewModel.SetValues.Output, ViewModel.SetValues.ElapsedTime);
        }

        public void OnPointGraphed(TimeSpanDataPoint point, IEnumerable<TimeSpanDataPoint> collectionAddedTo)
        {
            // Only additions to OutputGraphPoints matter; their value is taken as the running
            // total output.
            if (!ReferenceEquals(collectionAddedTo, ViewModel.OutputGraphPoints))
            {
                return;
            }

            var newCum = point.Value;
            ViewModel.SetCumulativeOutput(0, newCum);

            UpdateComputedOutputValues(newCum, ViewModel.SetValues.ElapsedTime);

            // The cue and auto-finish run only with an exercise state outside summary, so points
            // arriving in summary trigger neither.
            if (ViewModel.ExerciseState != null && ViewModel.IsntSummaryState())
            {
                if (TimeRemaining.TotalSeconds <= 10 && !TenSecondsLeftPlayed)
                {
                    ViewModel.PlaySound(_tenSecondsPlayer);
                    TenSecondsLeftPlayed = true;
                }

                // For example, a 120 s timer finishes on the first output point at or after 120 s
                // elapsed.
                if (ViewModel.SetValues.ElapsedTime.TotalSeconds >= ParameterValue)
                {
                    ViewModel.ExerciseState.FinishExercise();
                }
            }
        }

        private void UpdateComputedOutputValues(double currentOutput, TimeSpan currentTime)
        {
            RaisePropertyChanged(nameof(ComputedParameter));

            // Red only while 0 < remaining < 10 s; at zero the brush reverts and the next line
            // hides the value.
            ComputedParameterBrush = TimeRemaining.TotalSeconds < 10 && TimeRemaining.TotalSeconds > 0 ? GalrozaColors.GalrozaRed : GalrozaColors.ExerciseNormalBrush;
            ComputedParameterVisible = TimeRemaining.Ticks > 0;

            // Output within 0.0001 of zero counts as not started: the previous output, or "----"
            // if none is above zero, is shown as the goal and stored in GoalValueString.
            if (Math.Abs(currentOutput) < 0.0001) // Set has not started yet
            {
                // Show last output as goal
                var previousOutput = ViewModel.SetValues.PreviousOutput;
                ComputedHelperValue = previousOutput > 0 ? previousOutput.ToString("F0") : "----";
                GoalValueString = ComputedHelperValue;
                ComputedHelperValueForegroundColor = GalrozaColors.GoalForegroundBrush.ColorOrBlack();
                ComputedHelperValueBackgroundColor = GalrozaColors.GoalBackgroundBrush.ColorOrBlack();
                return;
            }
            ProtocolUtils.UpdateOutputPaceValues(this, currentOutput, currentTime, ref _savedComputedGhostCarIndex);
        }

        public TimeSpan CalculatePostWorkoutTimeSpan()
        {
            return ViewModel.GraphParams.TimeSpan;
        }

        /// <summary>
        /// Elapsed time past the timer is dropped, e.g. 123.4 s on a 120 s timer stores 120. Output
        /// is read at that time, and intensity is output × 10 ÷ seconds, so 600 over 120 s gives
        /// 50.
        /// </summary>
        public void OnSave(ExerciseSet exerciseSet)
        {
            var actualSeconds = Math.Min(ParameterValue, ViewModel.SetValues.ElapsedTime.TotalSeconds);
            exerciseSet.ElapsedSeconds = actualSeconds;
            var actualTime = TimeSpan.FromSeconds(actualSeconds);
            var output = ProtocolNumberCrunching.CalculateOutputAtThisTime(ViewModel.OutputGraphPoints, actualTime, ref _savedComputedCurrentIndex, false);
            var intensity = output * 10 / actualSeconds;
            exerciseSet.Intensity = intensity;
            ViewModel.SetValues.Output = output;
            ViewModel.SetValues.Intensity = intensity;

            UpdateComputedOutputValues(output, actualTime);
        }
        #endregion

        #region Private properties
        private bool TenSecondsLeftPlayed { get; set; }
        /// <summary>
        /// Math.Max keeps this at zero or above: a 120 s timer with 118.5 s elapsed leaves 1.5 s,
        /// and with 125 s elapsed leaves zero.
        /// </summary>
        private TimeSpan TimeRemaining => TimeSpan.FromSeconds(Math.Max(ParameterValue - ViewModel.SetValues.ElapsedTime.TotalSeconds, 0));
        #endregion

        public override void Dispose()
        {
            base.Dispose();
            _tenSecondsPlayer?.Dispose();
            PropertyChanged -= OnPropertyChanged;
        }
    }
}
