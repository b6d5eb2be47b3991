/*
 * Holds helpers shared by the exercise view models. One filters sets older than the current one by
 * date. Another records the latest comparable set as the current set's comparison and reports
 * whether anything changed. A third sets up the graph to show a whole exercise.
 */
using Galroza.Data.Domain;

namespace Galroza.Screens.ExerciseScreen.ViewModel
{
    internal static class SharedViewModelUtils
    {
        /// <summary>
        /// When the current set is transient, every set passes. Otherwise only sets dated strictly
        /// before it pass, so a set with the same date and time is excluded.
        /// </summary>
        internal static bool OnlyOlderThanCurrentSet(ExerciseSet givenSet, ExerciseSet currentSet)
        {
            return currentSet.IsTransient() || givenSet.ExerciseDate < currentSet.ExerciseDate;
        }

        /// <summary>
        /// Returns false when nothing changes: the comparison already is the last comparable set
        /// and the cloud ids match, either equal and non-null or both null. Otherwise it assigns
        /// the set and returns true. A null last set always returns true, clears ComparisonSet and
        /// leaves ComparisonCloudId as it was.
        /// </summary>
        internal static bool SaveComparisonToSet(this IExerciseViewModel viewModel)
        {
            if (viewModel.ExerciseSet.ComparisonSet == viewModel.LastApplesToApplesExerciseSet &&
                viewModel.LastApplesToApplesExerciseSet != null)
            {
                if ((viewModel.ExerciseSet.ComparisonCloudId != null &&
                     viewModel.ExerciseSet.ComparisonCloudId == viewModel.LastApplesToApplesExerciseSet.CloudId) ||
                    viewModel.ExerciseSet.ComparisonCloudId == null && viewModel.LastApplesToApplesExerciseSet?.CloudId == null)
                {
                    return false;
                }
            }

            viewModel.ExerciseSet.ComparisonSet = viewModel.LastApplesToApplesExerciseSet;
            if (viewModel.LastApplesToApplesExerciseSet != null)
            {
                viewModel.ExerciseSet.ComparisonCloudId = viewModel.LastApplesToApplesExerciseSet.CloudId;
            }

            return true;
        }

        /// <summary>
        /// Removes padding and sets the current-time columns to the last column (10 of 10, 5 of 5).
        /// The protocol's whole post-workout time span then fills the graph up to its right edge.
        /// </summary>
        internal static void ShowFullExerciseTimeSpan(this IExerciseViewModel viewModel)
        {
            viewModel.GraphParams.NumPaddingColumns = 0;
            viewModel.GraphParams.NumPaddingColumnsSmall = 0;
            viewModel.GraphParams.TimeSpan = viewModel.Protocol.CalculatePostWorkoutTimeSpan();
            viewModel.GraphParams.NumColumns = 10;
            viewModel.GraphParams.NumColumnsSmall = 5;
            viewModel.GraphParams.CurrentTimeColumn = viewModel.GraphParams.NumColumns;
            viewModel.GraphParams.CurrentTimeColumnSmall = viewModel.GraphParams.NumColumnsSmall;
            viewModel.GraphParams.PeaksValleysLargeTimeSpan = viewModel.GraphParams.TimeSpan;
        }
    }
}
