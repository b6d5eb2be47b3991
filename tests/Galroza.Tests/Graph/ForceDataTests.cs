/*
 * Tests force-curve extensions on time-stamped points: finding the peak of each rep in one
 * direction, splitting a direction into runs that rise from a valley, computing RFD values between
 * points, turning raw samples into points with relative times and an encoder-based direction,
 * building an output curve, and measuring the gaps between readings. P and Raw build the two point
 * types in one call, and C and E shorten the two directions used most.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Galroza.Data.GraphTypes;
using Galroza.GraphMode.Extensions;
using Galroza.Services.ForceCell.Util;
using Xunit;

namespace Galroza.Tests.Graph
{
    public class ForceDataTests
    {
        /// <summary>
        /// Builds a point at a millisecond offset, with NotSetYet as the direction unless one is
        /// given.
        /// </summary>
        private static TimeSpanDataPoint P(int milliseconds, double value, Direction direction = Direction.NotSetYet)
        {
            return new TimeSpanDataPoint { Time = TimeSpan.FromMilliseconds(milliseconds), Value = value, Direction = direction };
        }

        private static GraphModeDataPoint Raw(DateTime start, int milliseconds, double value, double? encoder = null)
        {
            // HasEncoder is true only when an encoder value is given; without one, EncoderValue is
            // 0.
            return new GraphModeDataPoint
            {
                Time = start.AddMilliseconds(milliseconds),
                Value = value,
                HasEncoder = encoder.HasValue,
                EncoderValue = encoder ?? 0
            };
        }

        private static readonly Direction C = Direction.Concentric;
        private static readonly Direction E = Direction.Eccentric;

        [Fact]
        public void MaxPoints_AreThePeakOfEachRepInTheirDirection()
        {
            var points = new[]
            {
                P(0, 10, C), P(100, 20, C), P(200, 30, C), P(300, 20, C),
                P(400, 40, E), P(500, 50, E),
                P(600, 5, C), P(700, 15, C), P(800, 25, C), P(900, 10, C)
            };

            // The E points split the C points into two reps: 10, 20, 30, 20 peaks at 30 (200 ms),
            // and 5, 15, 25, 10 peaks at 25 (800 ms).
            Assert.Equal(new[] { 30.0, 25.0 }, points.GetMaxPoints(C).Select(p => p.Value));
            Assert.Equal(new[] { 200, 800 }, points.GetMaxPoints(C).Select(p => (int)p.Time.TotalMilliseconds));
            Assert.Equal(new[] { 50.0 }, points.GetMaxPoints(E).Select(p => p.Value));
            // No point is Bidirectional, so there are no peaks for it.
            Assert.Empty(points.GetMaxPoints(Direction.Bidirectional));
        }

        [Fact]
        public void Runs_StartAtTheValleyBeforeTheRiseAndHoldEachPointOnce()
        {
            var points = new[] { P(0, 30, C), P(100, 20, C), P(200, 10, C), P(300, 15, C), P(400, 25, C), P(500, 5, E) };

            var run = points.GetRuns(C).Single().ToList();

            // The falling 30 and 20 before the valley are left out. The run starts at 10 (200 ms),
            // rises through 15 and 25, and ends where the E point begins.
            Assert.Equal(new[] { 10.0, 15.0, 25.0 }, run.Select(p => p.Value));
        }

        [Fact]
        public void Runs_NeverRisingGiveNoRun()
        {
            var points = new[] { P(0, 30, C), P(100, 20, C), P(200, 10, C) };

            // Points that only fall give neither a run nor a peak.
            Assert.Empty(points.GetRuns(C));
            Assert.Empty(points.GetMaxPoints(C));
        }

        [Fact]
        public void Rfd_OfEachRunGoesFromTheValleyToTheFirstAndToTheHighestPeak()
        {
            var points = new[] { P(0, 10, C), P(100, 30, C), P(200, 20, C), P(300, 50, C), P(400, 0, E) };

            var run = points.GetRuns(C).Single().ToArray();
            RfdData toFirstPeak = run.GetRfdToFirstPeak();
            RfdData toHighestPeak = run.GetRfdToHighestPeak();

            Assert.Equal(30.0, toFirstPeak.End.Value);
            // First peak: (30 − 10) / 0.1 s = 200 per second. Highest peak: (50 − 10) / 0.3 s ≈
            // 133.33. The run keeps going through the dip to 20 to reach 50.
            Assert.Equal(200.0, toFirstPeak.Value, 6);
            Assert.Equal(50.0, toHighestPeak.End.Value);
            Assert.Equal(40.0 / 0.3, toHighestPeak.Value, 6);
            Assert.True(toFirstPeak.End.Time < toHighestPeak.End.Time);
        }

        [Fact]
        public void PeakRfd_IsTheSteepestStep()
        {
            var points = new[] { P(0, 0), P(100, 10), P(200, 40), P(300, 45) };

            RfdData peak = points.GetPeakRfd();

            Assert.Equal(10.0, peak.Start.Value);
            Assert.Equal(40.0, peak.End.Value);
            // The steps are 0→10 (100/s), 10→40 (300/s) and 40→45 (50/s), so the peak is the 10→40
            // step.
            Assert.Equal(300.0, peak.Value, 6);
        }

        [Fact]
        public void Rfd_OfFewerThanTwoPointsOrNoElapsedTimeIsZero()
        {
            var single = new[] { P(0, 10) };

            Assert.Equal(RfdData.Zero, single.GetRfdToFirstPeak());
            Assert.Equal(RfdData.Zero, single.GetRfdToHighestPeak());
            Assert.Equal(RfdData.Zero, single.GetPeakRfd());
            // A single point has no pair, so all three give RfdData.Zero. Two points at the same
            // 100 ms give a Value of 0 instead of dividing by zero.
            Assert.Equal(0.0, new RfdData(P(100, 10), P(100, 50)).Value);
        }

        [Fact]
        public void MakeTimeSpanData_MakesTimesRelativeAndTakesDirectionFromTheEncoder()
        {
            var start = new DateTime(2020, 1, 1, 12, 0, 0);
            var raw = new ObservableCollection<GraphModeDataPoint>
            {
                Raw(start, 0, 1, 0), Raw(start, 10, 2, 1), Raw(start, 20, 3, 2), Raw(start, 30, 4, 2), Raw(start, 40, 5, 1)
            };

            var points = raw.MakeTimeSpanData(true, E);

            Assert.Equal(new[] { 0, 10, 20, 30, 40 }, points.Select(p => (int)p.Time.TotalMilliseconds));
            // Encoder values are 0, 1, 2, 2, 1. The first point has nothing to compare with and
            // takes the default passed in (E). With true, rises give C and the fall gives E. The
            // unchanged 2→2 gets the same direction as the rise before it. Times are measured from
            // the first sample.
            Assert.Equal(new[] { E, C, C, C, E }, points.Select(p => p.Direction));
            // With false the mapping flips: rises give E and the fall gives C, and the first point
            // again takes the default.
            Assert.Equal(new[] { C, E, E, E, C }, raw.MakeTimeSpanData(false, C).Select(p => p.Direction));
        }

        [Fact]
        public void MakeTimeSpanData_GivesPointsWithoutEncoderTheDefaultDirection()
        {
            var start = new DateTime(2020, 1, 1);
            var raw = new ObservableCollection<GraphModeDataPoint> { Raw(start, 0, 10), Raw(start, 10, 30), Raw(start, 20, 20) };

            var points = raw.MakeTimeSpanData(true, C);

            Assert.All(points, p => Assert.Equal(C, p.Direction));
            Assert.Equal(30.0, points.GetMaxPoints(C).Single().Value);
            Assert.Empty(new ObservableCollection<GraphModeDataPoint>().MakeTimeSpanData(true, C));
            // Without encoder values every point gets the default direction. An empty collection
            // and a null one both give an empty result.
            Assert.Empty(((ObservableCollection<GraphModeDataPoint>)null).MakeTimeSpanData(true, C));
        }

        [Fact]
        public void ToTimeSpanDataPoints_FoldsTheOutputCurveWithTheNextPointFunction()
        {
            var start = new DateTime(2020, 1, 1);
            var raw = new ObservableCollection<GraphModeDataPoint> { Raw(start, 0, 10), Raw(start, 1000, 10), Raw(start, 2000, 20) };

            var force = raw.ToTimeSpanDataPoints();
            var output = raw.ToTimeSpanDataPoints(ProtocolNumberCrunching.MakeNextOutputPoint);

            Assert.Equal(new[] { 10.0, 10.0, 20.0 }, force.Select(p => p.Value));
            Assert.Equal(new[] { 0, 1000, 2000 }, force.Select(p => (int)p.Time.TotalMilliseconds));
            // The default call copies the force values and makes times relative. With
            // MakeNextOutputPoint the test expects the output 0, 1, 3, rounded to 6 places to
            // absorb floating-point error.
            Assert.Equal(new[] { 0.0, 1.0, 3.0 }, output.Select(p => Math.Round(p.Value, 6)));
        }

        [Fact]
        public void OutputBeforeTheFirstPointIsTheFirstPointsValue()
        {
            var points = new ObservableCollection<TimeSpanDataPoint> { P(1000, 5), P(2000, 10) };
            var index = 0;

            // At 500 ms, before the first point, the value is the first point's 5, not the 2.5 a
            // straight line through both points would give. The index is passed by ref and starts
            // at 0.
            Assert.Equal(5.0, ProtocolNumberCrunching.CalculateOutputAtThisTime(points, TimeSpan.FromMilliseconds(500), ref index));
        }

        [Fact]
        public void ReadingLatenciesAndTheirSpread()
        {
            var points = new[] { P(0, 1), P(10, 1), P(25, 1), P(30, 1) };

            var latencies = points.GetReadingLatencies();

            Assert.Equal(new[] { 10.0, 15.0, 5.0 }, latencies);
            Assert.Equal(50.0 / 3, latencies.Variance(), 6);
            // Gaps of 10, 15 and 5 ms have a mean of 10 and squared deviations 0, 25 and 25. Their
            // sum of 50 divided by the count 3 gives the expected variance, and the standard
            // deviation is its square root.
            Assert.Equal(Math.Sqrt(50.0 / 3), latencies.StandardDeviation(), 6);
        }
    }
}
