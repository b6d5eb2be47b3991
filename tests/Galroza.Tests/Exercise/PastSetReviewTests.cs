/*
 * Builds a saved set with 31 readings one second apart, forces 100 through 130, and encoder values
 * alternating 10 and 20. It then checks that PastDataExerciseMetrics replays the set: inactive,
 * max and intensity taken from the set, one time point per reading spanning 30 seconds, and
 * directions inferred from encoder movement.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Galroza.Data.Domain;
using Galroza.Data.GraphTypes;
using Galroza.Services.ForceCell.PastData;
using Xunit;

namespace Galroza.Tests.Exercise
{
    public class PastSetReviewTests
    {
        [Fact]
        public void APastSetIsReviewedFromItsSavedReadings()
        {
            var start = new DateTime(2024, 2, 3, 10, 0, 0);
            var set = new ExerciseSet
            {
                Id = 4,
                MaxLoad = 212,
                Intensity = 150,
                ElapsedSeconds = 30,
                RepScheme = "Manual",
                DetailedData = new ObservableCollection<GraphModeDataPoint>(Enumerable.Range(0, 31).Select(i => new GraphModeDataPoint
                {
                    Time = start.AddSeconds(i),
                    Value = 100 + i,
                    HasEncoder = true,
                    EncoderValue = i % 2 == 0 ? 10 : 20
                }))
            };

            var metrics = new PastDataExerciseMetrics(set);

            Assert.False(metrics.Active);
            Assert.Equal(212, metrics.Max);
            Assert.Equal(150, metrics.Intensity);
            // RawOutput is expected to be ten times the set's Output.
            Assert.Equal(set.Output, metrics.RawOutput / 10);
            Assert.Equal(31, metrics.TimeSpanData.Count);
            Assert.Equal(TimeSpan.FromSeconds(30), metrics.LatestTimeSpan);
            Assert.True(metrics.HasEncoderPosition);
            Assert.Contains(metrics.TimeSpanData, p => p.Direction == Direction.Concentric);
            Assert.Contains(metrics.TimeSpanData, p => p.Direction == Direction.Eccentric);

            // Flipping which sign counts as concentric reverses the labels. Point 1, where the
            // encoder rose from 10 to 20, then reads eccentric.
            metrics.PositiveIsConcentric = false;
            Assert.Equal(Direction.Eccentric, metrics.TimeSpanData[1].Direction);
        }
    }
}
