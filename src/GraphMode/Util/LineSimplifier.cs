/*
 * Simplifies a polyline in up to two passes: an optional radial pass drops each point that lies
 * within the tolerance of the last point kept, then Douglas-Peucker keeps only the points that lie
 * farther than the tolerance from the chord between already-kept points. Both passes compare
 * squared distances, so no square roots are taken.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Galroza.GraphMode.Util
{
    /// <summary>
    /// Reduces the points of a polyline to those that change its shape by more than a tolerance (in pixels)
    /// </summary>
    public static class LineSimplifier
    {
        /// <summary>
        /// Simplifies a line
        /// </summary>
        /// <param name="points">The line's points</param>
        /// <param name="tolerance">Largest distance a dropped point may lie from the simplified line</param>
        /// <param name="highestQuality">True to skip the quick radial-distance pass before Douglas-Peucker</param>
        public static List<Point> SimplifyArray(Point[] points, double tolerance, bool highestQuality)
        {
            // A null line simplifies to an empty list rather than throwing.
            if (points == null)
            {
                return new List<Point>();
            }

            // One or two points have nothing to drop, so they come back unchanged as a new list.
            if (points.Length < 3)
            {
                return points.ToList();
            }

            // A tolerance of 0.5 becomes 0.25, to match the squared distances below.
            double squaredTolerance = tolerance * tolerance;
            Point[] candidates = highestQuality ? points : SimplifyRadialDistance(points, squaredTolerance);
            return SimplifyDouglasPeucker(candidates, squaredTolerance);
        }

        /// <summary>
        /// Keeps the first point and then each point more than the tolerance from the previously
        /// kept point, so runs of closely spaced points collapse to their first member.
        /// </summary>
        private static Point[] SimplifyRadialDistance(Point[] points, double squaredTolerance)
        {
            var kept = new List<Point> { points[0] };
            Point last = points[0];

            for (int i = 1; i < points.Length; i++)
            {
                if (SquaredDistance(points[i], last) > squaredTolerance)
                {
                    kept.Add(points[i]);
                    last = points[i];
                }
            }

            // The final point is appended unless it was already kept, so both ends of the line
            // always survive this pass.
            if (last != points[points.Length - 1])
            {
                kept.Add(points[points.Length - 1]);
            }

            return kept.ToArray();
        }

        /// <summary>
        /// Works through index ranges on an explicit stack instead of recursing, marking kept
        /// points in a flag array so the result keeps the input order.
        /// </summary>
        private static List<Point> SimplifyDouglasPeucker(Point[] points, double squaredTolerance)
        {
            var keep = new bool[points.Length];
            keep[0] = true;
            keep[points.Length - 1] = true;

            // Each range runs between two kept points; the whole line is the first range.
            var ranges = new Stack<(int first, int last)>();
            ranges.Push((0, points.Length - 1));

            while (ranges.Count > 0)
            {
                (int first, int last) = ranges.Pop();
                // Starting the maximum at the tolerance means only a point strictly farther than
                // the tolerance can be chosen to split a range.
                double maxDistance = squaredTolerance;
                int index = -1;

                for (int i = first + 1; i < last; i++)
                {
                    double distance = SquaredSegmentDistance(points[i], points[first], points[last]);
                    if (distance > maxDistance)
                    {
                        maxDistance = distance;
                        index = i;
                    }
                }

                // A range with no such point is finished, and its inner points stay unflagged.
                // Otherwise the farthest point splits it into two ranges that share that point.
                // Example with tolerance 0.5: (1,1) lies at squared distance 1 from the chord
                // (0,0)–(2,0), which is more than 0.25, so it is kept.
                if (index >= 0)
                {
                    keep[index] = true;
                    ranges.Push((first, index));
                    ranges.Push((index, last));
                }
            }

            var result = new List<Point>();
            for (int i = 0; i < points.Length; i++)
            {
                if (keep[i])
                {
                    result.Add(points[i]);
                }
            }

            return result;
        }

        private static double SquaredDistance(Point a, Point b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Returns the squared distance from p to the closest point of the segment. The projection
        /// t is clamped to the segment: t of 0 or less measures to start, and t above 1 measures to
        /// end. Example: p (1,1), start (0,0), end (2,0) gives t = 2/4 = 0.5, a closest point of
        /// (1,0) and a result of 1.
        /// </summary>
        private static double SquaredSegmentDistance(Point p, Point start, Point end)
        {
            double x = start.X;
            double y = start.Y;
            double dx = end.X - x;
            double dy = end.Y - y;

            // When start and end coincide there is no direction to project on, so the distance is
            // measured to start.
            if (dx != 0 || dy != 0)
            {
                double t = ((p.X - x) * dx + (p.Y - y) * dy) / (dx * dx + dy * dy);
                if (t > 1)
                {
                    x = end.X;
                    y = end.Y;
                }
                else if (t > 0)
                {
                    x += dx * t;
                    y += dy * t;
                }
            }

            dx = p.X - x;
            dy = p.Y - y;
            return dx * dx + dy * dy;
        }
    }
}
