using System;
using System.Collections.Generic;
using System.Linq;
using Galroza.Data.Services;

namespace Galroza.Services.DataMongering
{
    /// <summary>
    ///     Prepares a workout's summary: its performed sets, one series per exercise, in the order of the routines
    ///     done in that time (exercises outside a routine follow, by when they were first done).
    /// </summary>
    public class SummarySeriesDataService
    {
        private readonly IExerciseSetDataService _exerciseSetService;
        private readonly IStoredRoutineDataService _routineService;

        public SummarySeriesDataService(IExerciseSetDataService exerciseSetService, IStoredRoutineDataService routineService)
        {
            _exerciseSetService = exerciseSetService;
            _routineService = routineService;
        }

        public IEnumerable<IEnumerable<SummaryScreenSeriesData>> PrepareData(DateTime latestTime, TimeSpan goBackThisFar)
        {
            // Sets with zero elapsed seconds are dropped.
            var sets = _exerciseSetService.GetExercisesByTime(latestTime, goBackThisFar).Where(s => s.ElapsedSeconds > 0).ToList();
            // Routines start within the window and are taken in start order, with exercises in
            // index order. Distinct keeps the first occurrence, so an exercise found in two
            // routines takes its earlier position.
            var routineOrder = _routineService.GetRoutinesAfterTime(latestTime - goBackThisFar)
                .OrderBy(r => r.StartTime)
                .SelectMany(r => r.Exercises.OrderBy(e => e.Index))
                .Select(e => e.Exercise)
                .Distinct()
                .ToList();

            // An exercise outside every routine sorts after all others through int.MaxValue, then
            // by its first set. Example: with order [Squat, Row], Row sorts at index 1 and Crunch
            // after it.
            return sets.GroupBy(s => s.Exercise)
                .OrderBy(g => routineOrder.Contains(g.Key) ? routineOrder.IndexOf(g.Key) : int.MaxValue)
                .ThenBy(g => g.Min(s => s.ExerciseDate))
                .Select(g => g.OrderBy(s => s.ExerciseDate).Select(s => new SummaryScreenSeriesData(s)).ToList())
                .ToList();
        }
    }
}
