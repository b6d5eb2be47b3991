/*
 * Tests MovementSpeed conversions between a percentage of a maximum speed and inches per second,
 * the accuracy flag that tells whether the two agree exactly, the next-speed calculation for a
 * short move, and sequence data stored as JSON on an exercise set. The maximum speed is passed
 * with every conversion, and a zero maximum turns off the percentage.
 */
using Galroza.Data.Domain;
using Galroza.Data.Extensions;
using Galroza.Model;
using Galroza.Services.ForceCell.Model;
using Newtonsoft.Json;
using Xunit;

namespace Galroza.Tests.Foundation
{
    public class MovementSpeedTests
    {
        [Fact]
        public void PercentageAndInchesPerSecondConvertThroughTheMaximumSpeed()
        {
            // 40% of 3.15 in/s is 0.40 × 3.15 = 1.26 in/s. Going back, 1.26 / 3.15 is exactly 40%,
            // so both speeds are accurate and compare equal.
            var fromPercentage = MovementSpeed.FromPercentage(40, 3.15m);
            Assert.Equal(1.26m, fromPercentage.InchesPerSecond);
            Assert.Equal(3.15m, fromPercentage.MaxInchesPerSecond);
            Assert.True(fromPercentage.IsAccurate);

            var fromInches = MovementSpeed.FromInchesPerSecond(1.26m, 3.15m);
            Assert.Equal(40m, fromInches.Percentage);
            Assert.True(fromInches.IsAccurate);
            Assert.Equal(fromPercentage, fromInches);
        }

        [Fact]
        public void ASpeedBetweenWholePercentagesIsRoundedAndMarkedInaccurate()
        {
            // The motor controller answers with a speed it rounded itself (1.04 in/s is 33.02% of 3.15 in/s);
            // the Scx11 source then sets a whole percentage because the speed is not accurate.
            var read = MovementSpeed.FromInchesPerSecond(1.04m, 3.15m);

            // 33% of 3.15 would be 1.0395 in/s, not 1.04. That is why the rounded percentage is
            // flagged inaccurate while the speed as read is kept.
            Assert.Equal(33m, read.Percentage);
            Assert.False(read.IsAccurate);
            Assert.Equal(1.04m, read.InchesPerSecond);
        }

        [Fact]
        public void WithoutAKnownMaximumTheSpeedHasNoPercentage()
        {
            // With a zero maximum there is nothing to divide by: the percentage is 0 and marked
            // inaccurate, and any percentage of a zero maximum is 0 in/s.
            var speed = MovementSpeed.FromInchesPerSecond(1.5m, 0m);

            Assert.Equal(0m, speed.Percentage);
            Assert.False(speed.IsAccurate);
            Assert.Equal(0m, MovementSpeed.FromPercentage(50, 0m).InchesPerSecond);
        }

        [Fact]
        public void ANextMoveTooShortToSpeedUpAndSlowDownKeepsTheCurrentSpeed()
        {
            // 10 in at 10 in/s with 1 s to speed up and 1 s to slow down takes 2 s; one second less leaves no time to run.
            var next = SpeedCalculations.CalculateNextSpeed(10m, -1m, MovementSpeed.FromPercentage(100, 10m),
                accelerationTime: 1m, decelerationTime: 1m, startingSpeed: 0m, maxTimePerSide: 30m);

            Assert.Equal(10m, next);
        }

        [Fact]
        public void TheSequenceSpeedsStoredWithASetReadBackEqual()
        {
            var data = new LoopingRepSequenceData
            {
                StartPosition = 2m,
                EndPosition = 14m,
                StartToEndSpeed = MovementSpeed.FromPercentage(60, 3.15m),
                EndToStartSpeed = MovementSpeed.FromInchesPerSecond(1.04m, 3.15m),
                StartingSpeed = MovementSpeed.FromInchesPerSecond(0m, 3.15m),
                AccelerationTime = 0.5m,
                DecelerationTime = 0.5m
            };
            // The set carries the sequence as JSON text next to its rep scheme name, and
            // ReadSequenceData reads it back from these two fields.
            var set = new ExerciseSet { RepScheme = "LoopingRepSequence", SerializedRepSchemeData = JsonConvert.SerializeObject(data) };

            var read = set.ReadSequenceData();

            Assert.Equal(data, read);
            // Equality covers the inexact speed too: it comes back at 33% and still inaccurate,
            // just as it was before storing.
            Assert.Equal(33m, read.EndToStartSpeed.Percentage);
            Assert.False(read.EndToStartSpeed.IsAccurate);
        }
    }
}
