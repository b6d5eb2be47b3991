/*
 * Splits a direction-labelled series into runs and finds each run's peak. GetRuns follows each
 * stretch of points that have the requested direction. It opens a run at the last point before the
 * value first rises and closes it when the direction changes. GetMaxPoints builds on GetRuns.
 * DetermineDirection turns encoder movement into a Direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace Galroza.Data.GraphTypes
{
    public static partial class TimeSpanDataPointCollectionExtensions
    {
        public static IEnumerable<IEnumerable<TimeSpanDataPoint>> GetRuns(
            [NotNull] this IEnumerable<TimeSpanDataPoint> points, Direction direction)
        {
            var result = new List<List<TimeSpanDataPoint>>();
            var run = new List<TimeSpanDataPoint>();
            // foundMinPoint means a run is open; foundSection means its starting minimum has not
            // yet been added.
            bool foundMinPoint = false, foundSection = false;
            TimeSpanDataPoint? lastPoint = null;
            foreach (var point in points)
            {
                if (point.Direction != direction)
                {
                    // Leaving the direction closes an open run. A stretch that never rose opens no
                    // run and keeps lastPoint for the next matching stretch.
                    if (foundMinPoint)
                    {
                        result.Add(run);
                        run = new List<TimeSpanDataPoint>();
                        foundMinPoint = false;
                        lastPoint = null;
                    }
                }
                else
                {
                    if (!foundMinPoint)
                    {
                        // lastPoint follows each non-rising value, so it holds the low point just
                        // before the first rise. Example: values 5, 3, 4, 6 give the run 3, 4, 6.
                        if (lastPoint.HasValue && point.Value > lastPoint.Value.Value)
                        {
                            foundMinPoint = true;
                            foundSection = true;
                        }
                        else
                            lastPoint = point;
                    }

                    if (foundMinPoint)
                    {
                        if (foundSection)
                        {
                            run.Add(lastPoint.Value);
                            foundSection = false;
                        }
                        run.Add(point);
                    }
                }
            }
            // A run still open when the input ends is kept. A run is never empty, because it gains
            // points only after a rise is found.
            if (run.Count > 0)
                result.Add(run);
            return result;
        }

        public static List<TimeSpanDataPoint> GetMaxPoints([NotNull] this IEnumerable<TimeSpanDataPoint> points, Direction direction)
        {
            // Each run is non-empty, so Max succeeds. The first point within 0.001 of that maximum
            // is returned for each run, in run order.
            return (from run in points.GetRuns(direction)
                    select new
                           {
                               run,
                               max = run.Max(p => p.Value)
                           } into p
                    select p.run.First(point => Math.Abs(point.Value - p.max) < 0.001)).ToList();
        }

        public static Direction DetermineDirection(TimeSpanDataPoint timeSpanPoint, TimeSpanDataPoint previousPoint,
            bool positiveIsConcentric)
        {
            // A rising encoder reading means Concentric when positiveIsConcentric is true,
            // otherwise Eccentric; a falling reading gives the opposite.
            if (timeSpanPoint.EncoderValue > previousPoint.EncoderValue)
                return !positiveIsConcentric ? Direction.Eccentric : Direction.Concentric;
            if (timeSpanPoint.EncoderValue < previousPoint.EncoderValue)
                return !positiveIsConcentric ? Direction.Concentric : Direction.Eccentric;
            return previousPoint.Direction;
        }
    }
}
