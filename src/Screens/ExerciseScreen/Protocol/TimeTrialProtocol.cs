/*
 * Runs a time trial in which the user works toward an output limit (ParameterValue) and is timed
 * against a previous time and a ghost-car output curve. Before the set, OnPreviousSetChanged
 * derives the limit and the graph time spans; the limit can be stepped by 50 or 250 within 250 to
 * 25000. While the set runs, each output point refreshes the remaining output and a pace
 * difference against the ghost car's time at the same output, coloured by ratio, and passing the
 * limit finishes the exercise. OnSave records the interpolated time at which the capped output was
 * reached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Galroza.Data.GraphTypes;
using Galroza.GraphMode.Parts;
using Galroza.Model.Wpf;
using Galroza.Screens.ExerciseScreen.ViewModel;
using Galroza.Data.Domain;
using Galroza.Model;
using Galroza.Util.Extensions;
using Galroza.Util.Wpf.Extensions;

namespace Galroza.Screens.ExerciseScreen.Protocol
{
    public class TimeTrialProtocol : ProtocolBase, IProtocol, IAdjustProtocolParameter
    {
        public ProtocolType Type { get; } = ProtocolType.TimeTrial;

        /// <summary>
        /// Search cursors for CalculateTimeAtThisOutput, one for the ghost-car points and one for
        /// the set's own points, so each lookup can resume near its last match instead of
        /// rescanning.
        /// </summary>
        private int _savedComputedGhostCarIndex;
        private int _savedComputedCurrentIndex;

        /// <summary>
        /// Bounds on the limit: DetermineParameterValue clamps derived limits into this range, and
        /// CanAdjustParameter keeps adjustments inside it.
        /// </summary>
        private const int MaxAllowedOutput = 25000;
        private const int MinAllowedOutput = 250;
        private const int DefaultOutputLimit = 1500;

        public TimeTrialProtocol(IExerciseViewModel viewModel, bool motorControllerEnabled) : base(viewModel, motorControllerEnabled, true)
        {
            // Any ParameterValue change notification, whatever its source, sends the limit to the
            // view model and refreshes the remaining output.
            PropertyChanged += OnPropertyChanged;
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch(e.PropertyName)
            {
                case nameof(ParameterValue):
                    OnParameterChanged();
                    break;
            }
        }

        protected override string ComputeParameter(int parameterValue)
        {
            // Remaining output is the limit minus the current output, floored at zero and shown
            // without decimals; for example, limit 1500 and output 1320.4 give 179.6, shown as
            // "180".
            return Math.Max(parameterValue - ViewModel.SetValues.Output, 0).ToString("F0");
        }

        protected sealed override void BuildGraphParts()
        {
            var parts = BuildDefaultParts();
            
            // The force graph gets a vertical goal line at the previous time; the output graph
            // also gets a horizontal line bound to ParameterValue, so it follows the limit.
            ForceGraphParts = new ObservableCollection<GraphPartBase>
            {
                BuildVerticalLine(true, GalrozaColors.GoalLineBrush, ViewModel.SetValues, nameof(ViewModel.SetValues.PreviousTime), 5, 3),
                parts[DefaultProtocolPart.GhostCarForce],
                parts[DefaultProtocolPart.RegularForce],
            };
            AddMotorControlledForceParts(parts);
            
            OutputGraphParts = new ObservableCollection<GraphPartBase>
            {                         
                BuildHorizontalLine(false, GalrozaColors.TheEndBrush, this, nameof(ParameterValue), 8, 4),
                BuildVerticalLine(false, GalrozaColors.GoalLineBrush, ViewModel.SetValues, nameof(ViewModel.SetValues.PreviousTime), 5, 3),   
                parts[DefaultProtocolPart.GhostCarOutput],
                parts[DefaultProtocolPart.RegularOutput]
            };
        }

        protected sealed override void InitAdjustments()
        {
            SmallAdjustment = 50;
            // The large step reuses the minimum output, 250, and the small step of 50 also serves
            // as the grid that adjustments snap to.
            LargeAdjustment = MinAllowedOutput;
            ShowLargeAdjustment = true;
            ParameterValue = DefaultOutputLimit;
        }

        public void OnSelected()
        {
            // This protocol compares sets by time, not by output.
            ViewModel.SetValues.CompareOutput = false;
            ViewModel.SetValues.CompareTime = true;

            // Pace stays hidden until OnSetStarted shows it and relabels both fields.
            ComputedHelperValueVisible = false;
            
            ComputedHelperValueLabel = "Time Goal";
            ComputedParameterLabel = "Output Limit";  

        }

        public override string FormatParameter(int parameterValue)
        {
            // For example, 1500 is shown as "1500" with "Output" on the next line.
            return $"{parameterValue}\nOutput";
        }
        
        public void OnPreviousSetChanged(ExerciseSet set)
        {
            GoalValueString = CalculateGoalValueString(set);

            // The limit is re-derived only before the set starts, so a previous-set change during
            // a set leaves the running limit alone.
            if (!IsStarted)
            {
                ParameterValue = DetermineParameterValue(set);
                OnParameterChanged();
            }
            
            if(set is not null)
            {
                // The graph span is the previous time plus 5%, rounded up to whole seconds; for
                // example, 60.2 s becomes 63.21 s and then 64 s.
                var time = TimeSpan.FromSeconds(Math.Ceiling(ViewModel.SetValues.PreviousTime.TotalSeconds * 1.05));
                ViewModel.GraphParams.TimeSpan = time;
                ViewModel.GraphParams.PeaksValleysLargeTimeSpan = time;
                ViewModel.SetCumulativeOutput(1, ViewModel.SetValues.PreviousOutput);
            }
            else
            {
                // Without a previous set, both graph spans default to one minute.
                ViewModel.GraphParams.TimeSpan = TimeSpan.FromMinutes(1);
                ViewModel.GraphParams.PeaksValleysLargeTimeSpan = TimeSpan.FromMinutes(1);
            }

            UpdateComputedTimeValues(ViewModel.SetValues.ElapsedTime, ViewModel.SetValues.Output);
        }

        private void OnParameterChanged()
        {
            // The limit goes to SetCumulativeOutput with index 2, while OnPreviousSetChanged
            // passes the previous output with index 1.
            ViewModel.SetCumulativeOutput(2, ParameterValue);
            UpdateOutputRemaining();
        }

        protected override int DetermineParameterValue(ExerciseSet set)
        {
            // The checks run in this order: a null set keeps the current limit, a stored
            // non-transient time-trial set reuses its own limit, a transient set keeps the current
            // limit, and any other set turns its output into a limit.
            if (set is null)
            {
                return ParameterValue;
            }

            if (set.Protocol == Type && !set.IsTransient())
            {
                return set.ProtocolParameter;
            }

            if (set.IsTransient())
            {
                return ParameterValue;
            }

            // The output is truncated and then clamped to 250 to 25000; for example, 1820.7
            // becomes 1820 and 90 becomes 250.
            var intOutput = (int)set.Output;
            if (intOutput <= MinAllowedOutput)
            {
                return MinAllowedOutput;
            }

            if (intOutput >= MaxAllowedOutput)
            {
                return MaxAllowedOutput;
            }

            return intOutput;
        }

        private string CalculateGoalValueString(ExerciseSet set)
        {
            // A null set shows "----"; otherwise the elapsed time is shown as minutes, seconds and
            // hundredths, such as 1:05.37.
            return set?.ElapsedTime.ToString(@"m\:ss\.ff") ?? "----";
        }

        public bool IsSetBetter()
        {
            // The set is better when it reaches the limit within the previous time; a previous
            // time of zero ticks means there is no time to beat, so reaching the limit is enough.
            return ViewModel.SetValues.Output >= ParameterValue && (ViewModel.SetValues.ElapsedTime <= ViewModel.SetValues.PreviousTime || ViewModel.SetValues.PreviousTime.Ticks == 0);
        }

        public bool CanAdjustParameter(string value)
        {
            // Text that does not parse leaves the step at 0 and the final result false.
            var secondsWorked = int.TryParse(value, out var seconds);
            var isParameterMod = ParameterValue % SmallAdjustment != 0;

             //mod'ing, going up
            if (seconds > 0 && isParameterMod)
            {
                return secondsWorked && ParameterValue - ParameterValue % SmallAdjustment + seconds <= MaxAllowedOutput;
            }
            
            // going down, mod
            if(seconds < 0 && isParameterMod)
            {
                return secondsWorked && ParameterValue - ParameterValue % SmallAdjustment + seconds >= MinAllowedOutput;
            }

            // An on-grid limit, or a zero step, just adds the step, and the result must stay
            // within 250 to 25000.
            return secondsWorked && ParameterValue + (int)seconds <= MaxAllowedOutput && ParameterValue + (int)seconds >= MinAllowedOutput;
        }

        public void AdjustParameter(string value)
        {
            // No range check happens here; the bounds are enforced only by CanAdjustParameter.
            if (int.TryParse(value, out var seconds))
            {
                var remainder = ParameterValue % SmallAdjustment;
                if (remainder != 0)
                {
                    // Snapping before stepping moves an off-grid limit, such as a derived output,
                    // back onto a multiple of 50 whenever the step is itself a multiple of 50.
                    ParameterValue = ParameterValue - remainder + seconds;
                }
                else
                {
                    ParameterValue += seconds;
                }
            }
        }

        public override void OnSetStarted()
        {
            base.OnSetStarted();
            
            ComputedHelperValueVisible = true;
            
            ComputedParameterLabel = "Output Left";
            ComputedHelperValueLabel = "Pace";
            
            //this makes it so that we see a peak/valley update after each rep for the first minute.
            ViewModel.GraphParams.PeaksValleysLargeTimeSpan = ViewModel.GraphParams.TimeSpan.ClampMax(TimeSpan.FromMinutes(1)); 
        }
        
        public void OnPointGraphed(TimeSpanDataPoint point, IEnumerable<TimeSpanDataPoint> collectionAddedTo)
        {
            // Points added to any collection other than the output graph are ignored.
            if (!ReferenceEquals(collectionAddedTo, ViewModel.OutputGraphPoints))
            {
                return;
            }
            
            UpdateOutputRemaining();
            UpdateComputedTimeValues(ViewModel.SetValues.ElapsedTime, ViewModel.SetValues.Output);
            
            // Only a point strictly above the limit ends the exercise, and only while
            // IsntSummaryState returns true.
            if (point.Value > ParameterValue && ViewModel.IsntSummaryState())
            {
                ViewModel.ExerciseState.FinishExercise();
            }
        }
        
        private void UpdateOutputRemaining()
        {
            RaisePropertyChanged(nameof(ComputedParameter));
            // A remaining output of 0 hides the field, and text that does not parse leaves its
            // visibility unchanged.
            if(int.TryParse(ComputedParameter, out var computedParameter))
            {
                ComputedParameterVisible = computedParameter > 0;
            }
        }

        private void UpdateComputedTimeValues(TimeSpan currentTime, double currentOutput)
        {
            // This tests the live output, not currentOutput. Before any output, the pace field
            // shows the previous time, or "----" if there is none, in goal colours instead of a
            // difference.
            if (Math.Abs(ViewModel.SetValues.Output) < 0.0001)
            {
                ComputedHelperValue = ViewModel.SetValues.PreviousTime.Ticks > 0 ? ViewModel.SetValues.PreviousTime.ToString(@"m\:ss\.ff") : "----";
                GoalValueString = ComputedHelperValue;
                ComputedHelperValueBackgroundColor = GalrozaColors.GoalBackgroundBrush.ColorOrBlack();;
                ComputedHelperValueForegroundColor = GalrozaColors.GoalForegroundBrush.ColorOrBlack();;
                return;
            }
            
            var ghostTimeAtThisOutput = CalculateTimeAtThisOutput(ViewModel.GhostCarOutputPoints, currentOutput, ref _savedComputedGhostCarIndex);
            // Pace is the current time minus the ghost car's time at the same output; for example,
            // 0:41.50 against 0:43.20 gives minus 1.7 s.
            var diff = currentTime - ghostTimeAtThisOutput;
                
            // The custom format drops the sign of a negative TimeSpan, so the sign is prepended by
            // hand; minus 1.7 s shows as "-0:01.70".
            ComputedHelperValue = diff.Ticks >= 0 ? "+" + diff.ToString(@"m\:ss\.ff") : "-" +  diff.ToString(@"m\:ss\.ff");

            UpdateComputedOutputBrushes(currentTime, ghostTimeAtThisOutput);
        }

        private void UpdateComputedOutputBrushes(TimeSpan currentTime, TimeSpan previousTimeAtThisOutput)
        {
            // The ratio is computed before the near-zero guard, but double division yields
            // infinity or NaN rather than throwing, and the guard branch ignores the ratio.
            var ratio = currentTime.TotalSeconds / previousTimeAtThisOutput.TotalSeconds;

            // A near-zero ghost time and a ratio below 0.97 both get second-level good colours.
            // Below 1.0 is first-level good, below 1.03 is first-level bad, and the rest is
            // second-level bad; for example, 41.5/43.2 ≈ 0.96 is second-level good.
            if (Math.Abs(previousTimeAtThisOutput.TotalSeconds) < 0.001)
            {
                ComputedHelperValueBackgroundColor = GalrozaColors.SecondLevelGoodBackground.ColorOrBlack();
                ComputedHelperValueForegroundColor = GalrozaColors.SecondLevelGoodForeground.ColorOrBlack();
            }
            else if (ratio < 0.97)
            {
                ComputedHelperValueBackgroundColor = GalrozaColors.SecondLevelGoodBackground.ColorOrBlack();
                ComputedHelperValueForegroundColor = GalrozaColors.SecondLevelGoodForeground.ColorOrBlack();
            }
            else if (ratio < 1.0)
            {
                ComputedHelperValueBackgroundColor = GalrozaColors.FirstLevelGoodBackground.ColorOrBlack();
                ComputedHelperValueForegroundColor = GalrozaColors.FirstLevelGoodForeground.ColorOrBlack();
            }
            else if (ratio < 1.03)
            {
                ComputedHelperValueBackgroundColor = GalrozaColors.FirstLevelBadBackground.ColorOrBlack(); 
                ComputedHelperValueForegroundColor = GalrozaColors.FirstLevelBadForeground.ColorOrBlack();
            }
            else
            {
                ComputedHelperValueBackgroundColor = GalrozaColors.SecondLevelBadBackground.ColorOrBlack();
                ComputedHelperValueForegroundColor = GalrozaColors.SecondLevelBadForeground.ColorOrBlack();
            }
        }

        /// <summary>
        /// Returns the time at which a cumulative point list reached latestWork. It interpolates
        /// between the last point at or below the value and the first point above it. The cursor
        /// resets to 0 when it is past the end or its point already exceeds the value. An empty or
        /// null list gives zero, and a list that never exceeds the value gives its last point's
        /// time.
        /// </summary>
        private static TimeSpan CalculateTimeAtThisOutput(ObservableCollection<TimeSpanDataPoint> ghostCarPoints, double latestWork, ref int savedIndex)
        {
            if (ghostCarPoints == null || !ghostCarPoints.Any())
            {
                return TimeSpan.FromTicks(0);
            }
            
            //Find the ghostCarPoints before and after the current x coordinate.
            //See if we can skip to the last index we found a match on.
            //We need to distinguish when there are multiple x points, so we need values before and after.
            
            if (savedIndex >= ghostCarPoints.Count || ghostCarPoints[savedIndex].Value > latestWork)
            {
                savedIndex = 0;
            }
            while (savedIndex < ghostCarPoints.Count && ghostCarPoints[savedIndex].Value <= latestWork)
            {
                ++savedIndex;
            }
            
            if (savedIndex == ghostCarPoints.Count)
            {
                //we ran off the end, the last point didn't meet the requirement
                --savedIndex; // note: this means that it might not be the max value
                return ghostCarPoints[savedIndex].Time; 
            }
            
            if (savedIndex > 0
                    && Math.Abs(ghostCarPoints[savedIndex - 1].Value - latestWork) < .001)
            {
                --savedIndex; // there are sometimes multiple points at the same X value, so we'll go backwards to find the earliest.
                return ghostCarPoints[savedIndex].Time; //We have to see -1 first to make sure we're not skipping anything.
            }
            
            var headPoint = ghostCarPoints[savedIndex];
            if (savedIndex == 0)
            {
                // The first point already exceeds the value, so there is nothing to interpolate
                // from and its time is returned as is.
                return headPoint.Time;
            }
            --savedIndex; //there might be other points at the same X value, so we'll look at the earliest next time.
            var tailPoint = ghostCarPoints[savedIndex];
            var valueDiffToOurValue = latestWork - tailPoint.Value;
            var timeDiff = headPoint.Time - tailPoint.Time;
            var valueDiff = headPoint.Value - tailPoint.Value;
            // valueDiff is positive because the tail is at or below latestWork and the head is
            // above it; for example, tail (10 s, 100) and head (14 s, 300) with latestWork 150
            // give 50/200 = 0.25 of 4 s, so 11 s.
            var percentToPointer = valueDiffToOurValue / valueDiff;
            var realTime = tailPoint.Time + TimeSpan.FromSeconds(timeDiff.TotalSeconds * percentToPointer);
            return realTime;
        }

        public TimeSpan CalculatePostWorkoutTimeSpan()
        {
            // Uses 5% more than the longer of the previous and current times, without rounding;
            // for example, 60 s and 58 s give 63 s.
            return TimeSpan.FromSeconds(Math.Max(ViewModel.SetValues.PreviousTime.TotalSeconds * 1.05, ViewModel.SetValues.ElapsedTime.TotalSeconds*1.05));
        }
        
        public void OnSave(ExerciseSet exerciseSet)
        {
            // Output is capped at the limit, and its time is looked up on the set's own output
            // points with their own cursor. This overwrites the elapsed time on both the stored
            // set and the view model.
            var currentOutput = Math.Min(ViewModel.SetValues.Output, ParameterValue);
            var time = CalculateTimeAtThisOutput(ViewModel.OutputGraphPoints, currentOutput, ref _savedComputedCurrentIndex);
            exerciseSet.ElapsedSeconds = time.TotalSeconds;
            ViewModel.SetValues.ElapsedTime = time;
            // Intensity is output times 10 per second of that time; for example, 1500 reached at
            // 52.3 s gives 15000/52.3 ≈ 286.8.
            var intensity = currentOutput * 10.0 / time.TotalSeconds;
            exerciseSet.Intensity = intensity;
            ViewModel.SetValues.Intensity = intensity;
            UpdateComputedTimeValues(time, currentOutput);
        }
    }
}
