using Galroza.Data.Domain;
using Galroza.Data.Services;
using Galroza.Infrastructure.Events;
using Prism.Events;
using System;
using System.Threading.Tasks;

namespace Galroza.Utils.Exercise
{
	public static class ExerciseSetTools
	{
		public static async Task SaveWithRefreshedData(this ExerciseSet set, bool useSavedComparison, IEventAggregator eventAggregator, IExerciseSetDataService dataService)
		{
			// Get current fields from set to send back into DB
			var notes = set.Notes;
			var updateDate = set.LastUpdate;
			var comparison = set.ComparisonSet;
			var comparisonId = set.ComparisonCloudId;

			// Get updated set from db to see if any changes have been saved there
			if (!set.IsTransient())
			{
				// Reloads the set from the database, so the notes and update time captured above
				// are written back afterwards.
				dataService.RefreshSet(set);
			}

			set.Notes = notes;
			set.LastUpdate = updateDate;

			// Overwrite comparison data if saved version is anticipated to be recent
			if (useSavedComparison)
			{
				// Without this, the comparison data stays as the refreshed database copy has it.
				set.ComparisonSet = comparison;
				set.ComparisonCloudId = comparisonId;
			}

			await dataService.SaveExerciseSet(set);
			// Sync is requested only after the save completes; if the save throws, no sync is
			// requested.
			eventAggregator.GetEvent<ReadyToPerformSyncCycle>().Publish();
		}
	}
}
