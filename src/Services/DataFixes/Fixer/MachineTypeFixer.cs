/*
 * Gives exercise sets stored with MachineType.None the configured machine type, first remapping
 * listed exercises to their replacements. Progress is reported on the task as a running count. The
 * number of sets needing a fix is counted before any update and compared with the total rows
 * changed. A shortfall shows a message box and throws, which ApplyFix turns into a failed task
 * before rethrowing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Galroza.Config;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Model;
using Galroza.Util.Wpf;

namespace Galroza.Services.DataFixes.Fixer
{
	public class MachineTypeFixer : IDataFixer
	{
		public string Title { get; } = "Updating machine type stored for each set...";

		public bool NeedsThisFix(IDaoFactory factory, MachineOptions options)
		{
			return factory.Get<ExerciseSetDao>().GetSetsWithoutMachineType().Count() > 0;
		}

		public void ApplyFix(IDaoFactory factory, MachineOptions options, TaskDescription taskInProgress)
		{
			try
			{
				var dao = factory.Get<ExerciseSetDao>();
				var numThatNeedFixes = dao.GetSetsWithoutMachineType().Count();
				FixMachineTypes(dao, taskInProgress, numThatNeedFixes, options);

				taskInProgress.MarkDone("Done");
			}
			catch
			{
				taskInProgress.MarkFailed("Failed");
				throw;
			}
		}

		private void FixMachineTypes(ExerciseSetDao setDao, TaskDescription task, int numThatNeedFixes, MachineOptions options)
		{
			int numFixed = 0;
			task.MarkInProgress($"{numFixed} of {numThatNeedFixes}");

			// Each key is replaced by its value; both unilateral leg-press entries map to the same
			// exercise.
			var exerciseFixes = new Dictionary<ExerciseType, ExerciseType>
				{
					{ ExerciseType.BicepsCurlUsingPulley, ExerciseType.BicepsCurlEzBar },
					{ ExerciseType.ChestPress, ExerciseType.BenchPress },
					{ ExerciseType.ShoulderPress, ExerciseType.OverheadPress },
					{ ExerciseType.UprightRow, ExerciseType.HelmetParallelGripLatPulldownCenteredTo180 },
					{ ExerciseType.ReverseButFly, ExerciseType.RearDeltFly },
					{ ExerciseType.Bench, ExerciseType.LegCurl },
					{ ExerciseType.UnilateralRightLegPressCenteredTo90, ExerciseType.SeatedUnilateralLegPress },
					{ ExerciseType.UnilateralLeftLegPressCenteredTo90, ExerciseType.SeatedUnilateralLegPress },
					{ ExerciseType.TricepsDipUsingFramework, ExerciseType.TricepsDipUsingSpotterHandles },
				};

			foreach (var exerciseFix in exerciseFixes)
			{
				// Only sets still at MachineType.None match, so a set changed here already has its
				// type and is not counted again by the update below.
				var numChanged = setDao.HqlUpdate(
					"UPDATE ExerciseSet SET MachineType = :machineType, Exercise = :newExercise WHERE MachineType = :machineTypeNone AND Exercise = :oldExercise",
					new Dictionary<string, object>
					{
						{ "machineType", options.MachineType },
						{ "machineTypeNone", MachineType.None },
						{ "oldExercise", exerciseFix.Key },
						{ "newExercise", exerciseFix.Value },
					});
				numFixed += numChanged;
				task.MarkInProgress($"{numFixed} of {numThatNeedFixes}");
			}

			// Catch-all for None sets whose exercise is not in the map. With the loop's counts
			// added, numFixed is the total number of rows moved off None.
			var numChanged2 = setDao
				.HqlUpdate(
					"UPDATE ExerciseSet SET MachineType = :machineType WHERE MachineType = :machineTypeNone",
					new Dictionary<string, object> { { "machineType", options.MachineType }, { "machineTypeNone", MachineType.None } }
				);
			numFixed += numChanged2;
			task.MarkInProgress($"{numFixed} of {numThatNeedFixes}");

			// Example: with 10 sets counted but only 8 rows changed, the message reads "Only 8 of
			// 10 fixed!" and the task fails. Changing more rows than counted is not treated as an
			// error.
			if (numFixed < numThatNeedFixes)
			{
				MessageBox.Show($"Only {numFixed} of {numThatNeedFixes} fixed!");
				throw new System.Exception($"Only {numFixed} of {numThatNeedFixes} fixed!");
			}
		}
	}
}
