/*
 * Tests the setup view models for looping trips and static holds. Trip builds a loop between two
 * positions at full speed both ways with quarter-second ramps. Seconds reads the number before the
 * first space of a travel-time string. The tests expect travel times that step by whole seconds
 * per side, pauses whose step grows with their size and stops at a minute, and a swap that
 * exchanges every paired value. They also expect a zero-length trip to be cleared and a hold timer
 * kept between five seconds and a minute.
 */
using System.Globalization;
using Galroza.Data.Domain;
using Galroza.Model;
using Galroza.Screens.ExerciseScreen.MovementMode.Automatic;
using Galroza.Screens.ExerciseScreen.SetPositions;
using Xunit;

namespace Galroza.Tests.Exercise
{
    public class TripPlannerTests
    {
        /// <summary>
        /// Top speed in inches per second, which turns the 100 percent speeds into absolute ones.
        /// </summary>
        private const decimal MaxInchesPerSecond = 3m;

        /// <summary>
        /// Positions default to 10 and 20, ten inches apart; passing null leaves a position unset.
        /// </summary>
        private static LoopingRepSequenceData Trip(decimal? start = 10m, decimal? end = 20m)
        {
            return new LoopingRepSequenceData(null, 5)
            {
                StartPosition = start,
                EndPosition = end,
                StartToEndSpeed = MovementSpeed.FromPercentage(100, MaxInchesPerSecond),
                EndToStartSpeed = MovementSpeed.FromPercentage(100, MaxInchesPerSecond),
                StartingSpeed = MovementSpeed.FromInchesPerSecond(0, MaxInchesPerSecond),
                AccelerationTime = 0.25m,
                DecelerationTime = 0.25m
            };
        }

        /// <summary>
        /// Parses with the current culture so the decimal separator matches a time formatted under
        /// that culture.
        /// </summary>
        private static decimal Seconds(string travelTime) =>
            decimal.Parse(travelTime.Split(' ')[0], CultureInfo.CurrentCulture);

        [Fact]
        public void ANewTripStartsAtAWholeTravelTimeThatEachSideAdjustsBySecond()
        {
            var planner = new LoopingRepSequenceSetupViewModel(Trip(), () => { }, true);
            var startToEnd = Seconds(planner.StartToEndTime);
            var endToStart = Seconds(planner.EndToStartTime);
            // The opening travel time is expected to be whole seconds, so one-second steps keep
            // landing on whole values.
            Assert.Equal(decimal.Truncate(startToEnd), startToEnd);

            // The argument "1" adds a second to start-to-end only, leaving the other direction
            // unchanged.
            planner.AdjustStartSpeedCommand.Execute("1");
            Assert.Equal(startToEnd + 1, Seconds(planner.StartToEndTime));
            Assert.Equal(endToStart, Seconds(planner.EndToStartTime));

            planner.AdjustStartSpeedCommand.Execute("-1");
            planner.AdjustStartSpeedCommand.Execute("-1");
            // Two minus steps from the start time plus one give the start time minus one. A
            // shorter trip over the same distance needs more speed, so start-to-end now exceeds
            // end-to-start.
            Assert.Equal(startToEnd - 1, Seconds(planner.StartToEndTime));
            Assert.True(planner.Values.StartToEndSpeed.InchesPerSecond > planner.Values.EndToStartSpeed.InchesPerSecond);
        }

        [Fact]
        public void TravelTimeCannotBeAdjustedWithoutBothPositions()
        {
            // With no end position there is no distance, so the speed step is disabled and the
            // time text is empty.
            var planner = new LoopingRepSequenceSetupViewModel(Trip(end: null), () => { }, true);

            Assert.False(planner.AdjustStartSpeedCommand.CanExecute("1"));
            Assert.Equal("", planner.StartToEndTime);
        }

        [Fact]
        public void PausesGrowInSmallStepsFirstAndStayWithinAMinute()
        {
            var planner = new LoopingRepSequenceSetupViewModel(Trip(), () => { }, true);

            // The pause cannot go below zero. From 0 one step adds 0.25, while from 2 it adds 0.5,
            // so steps grow with the pause.
            Assert.False(planner.AdjustStartPauseCommand.CanExecute("-1"));
            planner.AdjustStartPauseCommand.Execute("1");
            Assert.Equal(0.25m, planner.Values.PauseAfterEndPosition);

            planner.Values.PauseAfterEndPosition = 2m;
            planner.AdjustStartPauseCommand.Execute("1");
            Assert.Equal(2.5m, planner.Values.PauseAfterEndPosition);

            planner.Values.PauseAfterEndPosition = 60m;
            // At 60 seconds no increase is allowed, and a step down from there removes a whole
            // second.
            Assert.False(planner.AdjustStartPauseCommand.CanExecute("1"));
            planner.AdjustStartPauseCommand.Execute("-1");
            Assert.Equal(59m, planner.Values.PauseAfterEndPosition);
            // Only the pause after the end position moved; the pause after the start stays at
            // zero.
            Assert.Equal(0m, planner.Values.PauseAfterStartPosition);
        }

        [Fact]
        public void SwappingExchangesPositionsSpeedsAndPauses()
        {
            var trip = Trip();
            var planner = new LoopingRepSequenceSetupViewModel(trip, () => { }, true);
            planner.AdjustStartSpeedCommand.Execute("1");
            // The planner edits this same trip object, so setting the pause directly gives the two
            // pauses distinct values before the swap.
            trip.PauseAfterEndPosition = 2;
            var startToEnd = trip.StartToEndSpeed;
            var endToStart = trip.EndToStartSpeed;
            Assert.True(planner.StartIsConcentric);

            // The swap trades positions, speeds and pauses, so the same path runs reversed, and
            // StartIsConcentric flips with it.
            planner.SwapCommand.Execute();

            Assert.Equal(20m, trip.StartPosition);
            Assert.Equal(10m, trip.EndPosition);
            Assert.Equal(endToStart, trip.StartToEndSpeed);
            Assert.Equal(startToEnd, trip.EndToStartSpeed);
            Assert.Equal(0m, trip.PauseAfterEndPosition);
            Assert.Equal(2m, trip.PauseAfterStartPosition);
            Assert.False(planner.StartIsConcentric);
        }

        [Fact]
        public void ATripWithBothEndsAtOnePlaceIsCleared()
        {
            // Equal start and end leave nothing to travel, so both positions are expected to be
            // cleared on construction.
            var planner = new LoopingRepSequenceSetupViewModel(Trip(12m, 12m), () => { }, true);

            Assert.Null(planner.Values.StartPosition);
            Assert.Null(planner.Values.EndPosition);
        }

        [Fact]
        public void ThePreExerciseTimerStaysBetweenFiveSecondsAndAMinute()
        {
            var staticData = new StaticModeData(null, 5);
            var planner = new StaticSetupViewModel(staticData, () => { });

            // The timer begins at 5, since adding 10 gives 15, so a step down is refused at the
            // lower bound.
            Assert.False(planner.AdjustPreExerciseTimerCommand.CanExecute("-1"));
            planner.AdjustPreExerciseTimerCommand.Execute("10");
            Assert.Equal(15, staticData.PreExerciseTimer);
            staticData.PreExerciseTimer = 60;
            Assert.False(planner.AdjustPreExerciseTimerCommand.CanExecute("1"));
            // An empty argument is no step, so the command cannot run with it.
            Assert.False(planner.AdjustPreExerciseTimerCommand.CanExecute(""));
        }
    }
}
