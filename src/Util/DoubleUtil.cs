/*
 * Compares doubles with two kinds of tolerance: IsWithinTolerance takes a fixed absolute one
 * (inclusive), while GreaterThan uses AreClose, whose tolerance grows with the operands' size.
 */
using System;

namespace Galroza.Util
{
    public static class DoubleUtil
    {
        private const double Epsilon = 2.2204460492503131e-016;

        public static bool IsWithinTolerance(double first, double second, double tolerance) => Math.Abs(first - second) <= tolerance;

        /// <summary>
        ///     True when <paramref name="value1" /> is greater than <paramref name="value2" /> by more than rounding noise.
        /// </summary>
        public static bool GreaterThan(double value1, double value2) => value1 > value2 && !AreClose(value1, value2);

        private static bool AreClose(double value1, double value2)
        {
            if (value1 == value2)
            {
                return true;
            }

            // Example: for 1.0 against 1.0 plus about 1e-15, the bound is (1 + 1 + 10) × 2.22e-16
            // ≈ 2.66e-15, so the two count as close and GreaterThan returns false.
            var scaledEpsilon = (Math.Abs(value1) + Math.Abs(value2) + 10.0) * Epsilon;
            var delta = value1 - value2;
            return -scaledEpsilon < delta && scaledEpsilon > delta;
        }
    }
}
