/*
 * Turns an ordered sequence of time-stamped points into timing figures. It gives the gaps between
 * neighbouring samples, and it builds RfdData values from chosen start and end points. Every
 * method walks the points in the collection's own order and does not sort them. Each RfdData is
 * built from two points. The three RfdData methods differ only in which pair they pick: the best
 * neighbouring pair, the start to the end of the first rise, or the start to the highest value.
 */
using System.Collections.Generic;
using System.Linq;

using Galroza.Data.GraphTypes;

namespace Galroza.Data.GraphTypes
{
    public static partial class TimeSpanDataPointCollectionExtensions
    {
        /// <summary>
        /// Returns the reading latencies of a given collection in milliseconds.
        /// </summary>
        /// <param name="points">The collection of points.</param>
        /// <returns>A collection of latencies (ms).</returns>
        public static List<double> GetReadingLatencies(
            this IEnumerable<TimeSpanDataPoint> points)
        {
            // The accumulator carries the previous point with the growing list; it starts as null
            // because the first point has no predecessor, so n points give n-1 latencies and an
            // empty input gives an empty list. Example: times 0, 10 and 25 ms give [10, 15].
            return points.Aggregate(((TimeSpanDataPoint?) null, new List<double>()),
                    (accum, point) =>
                    {
                        (TimeSpanDataPoint? previousPoint, List <double> latencies) = accum;
                        if (previousPoint != null)
                        {
                            double latency = (point.Time - previousPoint.Value.Time).TotalMilliseconds;
                            latencies.Add(latency);
                        }

                        return ((TimeSpanDataPoint?)point, latencies);
                    })
                .Item2;
        }

        public static RfdData GetPeakRfd(this IReadOnlyCollection<TimeSpanDataPoint> points)
        {
            // With fewer than two points there is no pair to measure, so RfdData.Zero is returned.
            if (points.Count < 2) { return RfdData.Zero; }

            RfdData bestRfd = RfdData.Zero;
            TimeSpanDataPoint previous = points.First();

            foreach (TimeSpanDataPoint point in points)
            {
                // On the first pass previous and point are both the first element, so that pair is
                // measured against itself before the real neighbouring pairs are checked.
                RfdData current = new RfdData(previous, point);
                // Only a strictly greater Value replaces the best, so ties keep the earliest pair;
                // if no pair beats RfdData.Zero's Value, Zero itself is returned.
                if (current.Value > bestRfd.Value)
                {
                    bestRfd = current;
                }

                previous = point;
            }

            return bestRfd;
        }

        public static RfdData GetRfdToFirstPeak(this IReadOnlyCollection<TimeSpanDataPoint> points)
        {
            if (points.Count < 2) { return RfdData.Zero; }

            TimeSpanDataPoint startPoint = points.First();
            TimeSpanDataPoint endPoint = startPoint;

            foreach (TimeSpanDataPoint point in points)
            {
                // The walk stops at the first drop, and equal values keep extending it, so a
                // plateau counts as part of the rise. Example: values 1, 3, 3, 2 end at the second
                // 3.
                if (point.Value < endPoint.Value) { break; }

                endPoint = point;
            }

            return new RfdData(startPoint, endPoint);
        }


        public static RfdData GetRfdToHighestPeak(this IReadOnlyCollection<TimeSpanDataPoint> points)
        {
            if (points.Count < 2) { return RfdData.Zero; }

            TimeSpanDataPoint startPoint = points.First();
            // Only a strictly greater value replaces the current best, so among equal maxima the
            // earliest one becomes the end point.
            TimeSpanDataPoint endPoint = points.Aggregate((best, current) => current.Value > best.Value ? current : best);

            return new RfdData(startPoint, endPoint);
        }
    }
}
