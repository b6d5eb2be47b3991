using System;
using Galroza.Data.Domain;

namespace Galroza.Services
{
    /// <summary>
    ///     One set of a workout summary, placed in time.
    /// </summary>
    public class SummaryScreenSeriesData : SummaryScreenExerciseData
    {
        public SummaryScreenSeriesData(ExerciseSet exerciseSet) : base(exerciseSet)
        {
        }

        /// <summary>
        /// The set's Date from the base class.
        /// </summary>
        public DateTime StartTime => Date;

        /// <summary>
        /// Seconds as a TimeSpan: 90 seconds become 1 minute 30 seconds.
        /// </summary>
        public TimeSpan ElapsedTime => TimeSpan.FromSeconds(ElapsedSeconds);

        public ExerciseSet ExerciseSet => RawExercise;

        public string ExerciseName => RawExercise.FullExerciseName;
    }
}
