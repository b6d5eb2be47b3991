/*
 * Finds exercise sets whose comparison set belongs to a different user and clears that comparison
 * link. One query both decides whether the fix is needed and collects the ids to update.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Galroza.Config;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Util.Wpf;

namespace Galroza.Services.DataFixes.Fixer
{
	public class BrokenComparisonsFixer : IDataFixer
	{
		public string Title { get; } = "Fixing Comparisons...";

		public bool NeedsThisFix(IDaoFactory factory, MachineOptions options)
		{
			return GetSetsWithWrongComparisons(factory.Get<ExerciseSetDao>()).Count > 0;
		}

		/// <summary>
		/// Self-join pairing each set s1 with the set it compares against; a non-empty list of s1
		/// ids means the fix applies.
		/// </summary>
		private static IList GetSetsWithWrongComparisons(ExerciseSetDao dao)
		{
			return dao.CreateHqlQuery(
				"SELECT s1.Id FROM ExerciseSet s1, ExerciseSet s2 WHERE s1.ComparisonSet = s2 AND s1.User != s2.User"
				).List();
		}

		public void ApplyFix(IDaoFactory factory, MachineOptions options, TaskDescription taskInProgress)
		{
			try
			{
				var dao = factory.Get<ExerciseSetDao>();
				// The ids are read and cast to int first, so the list can be bound as the IN
				// parameter.
				var idsToProcess = GetSetsWithWrongComparisons(dao).Cast<int>().ToList();

				dao.HqlUpdate(
					"UPDATE ExerciseSet SET ComparisonSet = NULL, ComparisonCloudId = NULL, LastUpdate = :now WHERE Id in (:ids)",
					new Dictionary<string, object> { { "now", System.DateTime.Now }, { "ids", idsToProcess } }
					);

				taskInProgress.MarkDone("Done");
			}
			catch
			{
				// The exception is swallowed here rather than rethrown, so DataFixer.Execute goes
				// on to the next fixer.
				taskInProgress.MarkFailed("Failed");
			}
		}
	}
}
