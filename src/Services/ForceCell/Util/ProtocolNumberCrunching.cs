/*
 * Works with time-ordered TimeSpanDataPoint series. One method reads an interpolated value at a
 * given elapsed time, using a caller-held cursor so that repeated calls with increasing times
 * avoid rescanning. Another appends points built by a supplied function, in which each new point
 * derives from the one before it. MakeNextOutputPoint is one such function and accumulates a
 * running total.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Galroza.Data.GraphTypes;

namespace Galroza.Services.ForceCell.Util
{
    public static class ProtocolNumberCrunching
    {
        public static double CalculateOutputAtThisTime(ObservableCollection<TimeSpanDataPoint> ghostCarPoints,
            TimeSpan thisTimeSpan, ref int savedIndex, bool multiplyByWorkScale = false)
        {
            var output = CalculateOutputAtThisTimeWork(ghostCarPoints, thisTimeSpan, ref savedIndex);
            // Scaling is applied after interpolation, so the clamped end values are scaled too.
            return multiplyByWorkScale ? (output * ExerciseConstants.WorkScale) : output;
        }

        private static double CalculateOutputAtThisTimeWork(ObservableCollection<TimeSpanDataPoint> ghostCarPoints,
            TimeSpan thisTimeSpan, ref int savedIndex)
        {
            // The scan assumes the points are sorted by ascending Time. A null or empty series
            // yields 0.
            if (ghostCarPoints == null || !ghostCarPoints.Any()) return 0;

            // The cursor is reset when it is out of range, or when the requested time is earlier
            // than the point it marks, for example after playback restarts.
            if (savedIndex >= ghostCarPoints.Count || ghostCarPoints[savedIndex].Time > thisTimeSpan)
            {
                savedIndex = 0;
            }

            // The loop stops at the first point later than the requested time.
            while (savedIndex < ghostCarPoints.Count && ghostCarPoints[savedIndex].Time <= thisTimeSpan)
            {
                savedIndex++;
            }

            if (savedIndex == ghostCarPoints.Count)
            {
                // Past the last point, the last value is held and the cursor is left on that
                // point.
                savedIndex--;
                return ghostCarPoints[savedIndex].Value;
            }

            if (savedIndex == 0)
            {
                // Before the first point, the first value is returned with no extrapolation.
                return ghostCarPoints[0].Value;
            }

            var before = ghostCarPoints[savedIndex - 1];
            if (before.Time.Ticks == thisTimeSpan.Ticks)
            {
                return before.Value;
            }

            var after = ghostCarPoints[savedIndex];

            // The cursor is moved back to the earlier point, so the next, later time starts
            // scanning there.
            savedIndex--;
            var beforeTimeDiffernce = thisTimeSpan - before.Time;
            var beforeAfterTimeDifference = after.Time - before.Time;
            var valueDifference = after.Value - before.Value;
            var scale = beforeTimeDiffernce.TotalSeconds / beforeAfterTimeDifference.TotalSeconds;
            // Points at (2 s, 10) and (4 s, 30) with a requested time of 3 s give a scale of 1/2
            // and a value of 10 + 20 × 0.5 = 20.
            var todaysWorkScaledAtThisTime = before.Value + (valueDifference * scale);

            return todaysWorkScaledAtThisTime;
        }

        public static void AddPointsToCollection(IEnumerable<TimeSpanDataPoint> itemsToAdd,
            ObservableCollection<TimeSpanDataPoint> collectionToAddTo, Func<TimeSpanDataPoint,TimeSpanDataPoint,TimeSpanDataPoint> nextPointFunction, Action<TimeSpanDataPoint, IEnumerable<TimeSpanDataPoint>> afterAddAction = null)
        {
            // The chain continues from the collection's last point, or from a zero point at time
            // zero when the collection is empty.
            var previousPoint = collectionToAddTo.LastOr(new TimeSpanDataPoint{Time = TimeSpan.FromTicks(0), Value = 0});
            foreach (var item in itemsToAdd)
            {
                var p = nextPointFunction(item, previousPoint);
                collectionToAddTo.Add(p);
                previousPoint = p;
            }

            // The callback receives the last point built, which is the seed point if nothing was
            // added, along with the whole collection.
            afterAddAction?.Invoke(previousPoint, collectionToAddTo);
        }

        private static T LastOr<T>(this ICollection<T> collection, T defaultValue)
        {
            return collection.Any() ? collection.Last() : defaultValue;
        }

        public static TimeSpanDataPoint MakeNextOutputPoint(
            TimeSpanDataPoint currentPoint,
            TimeSpanDataPoint previousPoint)
        {
            var elapsedSeconds = 0.0;
            // The result is a running total that adds a tenth of the current value per second
            // elapsed. For example, a previous point of (1 s, 5) and a current point of (1.5 s,
            // 40) give 5 + 0.5 × 4 = 7. Only Time and Value are set.
            elapsedSeconds = (currentPoint.Time - previousPoint.Time).TotalSeconds;
            return new TimeSpanDataPoint
            {
                Time = currentPoint.Time,
                Value = (previousPoint.Value + (elapsedSeconds * (currentPoint.Value / 10.0)))
            };
        }
    }
}
