/*
 * Exercise set data access. It saves sets and finds past sets for the same exercise. It queries
 * sets by time, pages over the sets of one exercise configuration or all sets, groups performed
 * configurations by machine type, and creates, reloads or fetches single sets. Implementations are
 * IDisposable, so callers dispose them when done.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galroza.Data.Domain;
using Galroza.Model;

namespace Galroza.Data.Services
{
    public interface IExerciseSetDataService : IDisposable
    {
        Task SaveExerciseSet(ExerciseSet exerciseSet);

        IEnumerable<ExerciseSet> GetPastSetsByExercise(ExerciseSet pullFromThisSet);

        void PreparePreviousExerciseSet(ExerciseSet currentSet, bool matchOnProtocol = true);

        IEnumerable<ExerciseSet> GetPastSessionWorkoutsByTime(DateTime latestTime);

        IEnumerable<ExerciseSet> GetExercisesByTime(DateTime endingTime, TimeSpan goBackThisFar);

        DateTime GetLatestExerciseTime();

        IDataPager<ExerciseSet, int> PagerForExercise(ExerciseConfiguration config);

        IDataPager<ExerciseSet, int> PagerForAll();

        Dictionary<MachineType, List<ExerciseConfiguration>> GetExercisesPerformed();

        void RefreshSet(ExerciseSet set);

        ExerciseSet CreateNewSet(ExerciseType exercise);
        ExerciseSet GetBySetId(int exerciseSetId);
    }
}
