using System;
using Newtonsoft.Json;

namespace Galroza.Model
{
    /// <summary>
    ///     A motor speed, held both in inches per second and as a percentage of the motor's maximum speed.
    ///     A speed made from inches per second carries its percentage rounded to a whole number;
    ///     <see cref="IsAccurate" /> tells whether that whole percentage is exactly the speed.
    /// </summary>
    public readonly struct MovementSpeed : IEquatable<MovementSpeed>
    {
        /// <summary>
        /// Newtonsoft matches these parameters to properties by name, so a deserialized IsAccurate
        /// is kept as stored rather than recomputed.
        /// </summary>
        [JsonConstructor]
        private MovementSpeed(decimal inchesPerSecond, decimal maxInchesPerSecond, decimal percentage, bool isAccurate)
        {
            InchesPerSecond = inchesPerSecond;
            MaxInchesPerSecond = maxInchesPerSecond;
            Percentage = percentage;
            IsAccurate = isAccurate;
        }

        public decimal InchesPerSecond { get; }

        public decimal MaxInchesPerSecond { get; }

        public decimal Percentage { get; }

        public bool IsAccurate { get; }

        public static MovementSpeed FromInchesPerSecond(decimal inchesPerSecond, decimal maxInchesPerSecond)
        {
            // Skips the division, which would throw DivideByZeroException on decimal. The
            // percentage is 0, exact only when the speed is also 0.
            if (maxInchesPerSecond == 0)
            {
                return new MovementSpeed(inchesPerSecond, maxInchesPerSecond, 0, inchesPerSecond == 0);
            }

            // For example, 1 of 3 in/s gives 33.33…% and stores 33 with IsAccurate false. 1.5 of 3
            // gives 50, which is exact. A midpoint such as 2.5% rounds up to 3.
            var exactPercentage = inchesPerSecond / maxInchesPerSecond * 100;
            var percentage = Math.Round(exactPercentage, MidpointRounding.AwayFromZero);
            return new MovementSpeed(inchesPerSecond, maxInchesPerSecond, percentage, percentage == exactPercentage);
        }

        /// <summary>
        /// Always accurate: the percentage is stored unrounded and may be fractional.
        /// </summary>
        public static MovementSpeed FromPercentage(decimal percentage, decimal maxInchesPerSecond)
            => new MovementSpeed(percentage * maxInchesPerSecond / 100, maxInchesPerSecond, percentage, true);

        /// <summary>
        /// IsAccurate is ignored, so speeds with equal numbers compare equal however they were
        /// made.
        /// </summary>
        public bool Equals(MovementSpeed other)
            => InchesPerSecond == other.InchesPerSecond
               && MaxInchesPerSecond == other.MaxInchesPerSecond
               && Percentage == other.Percentage;

        public override bool Equals(object obj) => obj is MovementSpeed other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(InchesPerSecond, MaxInchesPerSecond, Percentage);
    }
}
