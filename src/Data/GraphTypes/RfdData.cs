/*
 * Models the rate of force development between two points: the change in Value divided by the
 * seconds between them. Equality and hashing compare both endpoints, and Zero is a pair of
 * identical points at time zero.
 */
using System;

namespace Galroza.Data.GraphTypes
{
    public struct RfdData : IEquatable<RfdData>
    {
        public RfdData(TimeSpanDataPoint start, TimeSpanDataPoint end)
            : this()
        {
            Start = start;
            End = end;
        }

        public TimeSpanDataPoint Start { get; }
        public TimeSpanDataPoint End { get; }

        public TimeSpan ChangeInTime => End.Time - Start.Time;
        public double ChangeInForce => End.Value - Start.Value;

        public double Value
        {
            get
            {
                double changeInTime = ChangeInTime.TotalSeconds;
                // Zero or negative elapsed time returns 0 instead of dividing. Example: Start 100
                // at 0 ms and End 400 at 150 ms give 300 / 0.15 = 2000.
                if (!(changeInTime > 0))
                    return 0;
                double changeInForce = ChangeInForce;
                return changeInForce / changeInTime;
            }
        }

        public bool Equals(RfdData other)
        {
            // Struct Equals on TimeSpanDataPoint compares every field, including Direction, so
            // endpoints that differ only in direction are unequal.
            if (Start.Equals(other.Start))
                return End.Equals(other.End);
            return false;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (obj is RfdData)
            {
                var p = (RfdData) obj;
                return Equals(p);
            }
            return false;
        }

        /// <summary>
        /// Multiplication binds tighter than XOR, so the start hash is scaled by 397 before it is
        /// combined with the end hash.
        /// </summary>
        public override int GetHashCode() => Start.GetHashCode() * 397 ^ End.GetHashCode();
        /// <summary>
        /// Both endpoints share time zero, so Value evaluates to 0 through the elapsed-time guard.
        /// </summary>
        public static RfdData Zero { get; } = new RfdData(new TimeSpanDataPoint
                                                          {
                                                              Time = TimeSpan.Zero,
                                                              Value = 0.0
                                                          }, new TimeSpanDataPoint
                                                             {
                                                                 Time = TimeSpan.Zero,
                                                                 Value = 0.0
                                                             });

        /// <summary>
        /// Prints the rate and the force change to two decimals, with the elapsed time in
        /// milliseconds.
        /// </summary>
        public override string ToString() =>
                $"RFD: {Value:F2} (Force Change: {ChangeInForce:F2} over {ChangeInTime.TotalMilliseconds:F2}ms)";
    }
}
