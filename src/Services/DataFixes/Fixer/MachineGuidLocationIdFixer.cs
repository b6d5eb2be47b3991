/*
 * Assigns this machine's guid and location id to exercise sets missing them. It applies only when
 * the options hold a location other than -1 or 0 and a non-null guid.
 */
using System.Collections.Generic;
using Galroza.Config;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Util.Wpf;

namespace Galroza.Services.DataFixes.Fixer
{
	public class MachineGuidLocationIdFixer : IDataFixer
	{
		public string Title { get; } = "Saving machine identifier and location to sets...";

		public bool NeedsThisFix(IDaoFactory factory, MachineOptions options)
		{
			return
				-1 != options.LocationId &&
				options.LocationId != 0 &&
				options.MachineGuid != null &&
				factory.Get<ExerciseSetDao>().AnySetsWithoutMachineGuidOrLocation();
		}

		public void ApplyFix(IDaoFactory factory, MachineOptions options, TaskDescription taskInProgress)
		{
			try
			{
				var dao = factory.Get<ExerciseSetDao>();
				// Order matters here. Rows with no guid and location -1 get both values first.
				// Then any remaining -1 or 0 locations are replaced. Last, sets at this location
				// still lacking a guid receive it, which also covers rows moved from 0.
				dao.HqlUpdate(
					"UPDATE ExerciseSet SET MachineGuid=:machineGuid, LocationId=:locationId WHERE MachineGuid IS NULL AND LocationId = -1",
					new Dictionary<string, object> { { "machineGuid", options.MachineGuid }, { "locationId", options.LocationId } }
				);

				dao.HqlUpdate(
					"UPDATE ExerciseSet SET LocationId=:locationId WHERE LocationId = -1",
					new Dictionary<string, object> { { "locationId", options.LocationId } }
				);

				dao.HqlUpdate(
					"UPDATE ExerciseSet SET LocationId=:locationId WHERE LocationId = 0",
					new Dictionary<string, object> { { "locationId", options.LocationId } }
				);

				dao.HqlUpdate(
					"UPDATE ExerciseSet SET MachineGuid=:machineGuid WHERE MachineGuid IS NULL AND LocationId = :locationId",
					new Dictionary<string, object> { { "machineGuid", options.MachineGuid }, { "locationId", options.LocationId } }
				);

				taskInProgress.MarkDone("Done");
			}
			catch
			{
				// Rethrows, so a failure here stops the remaining fixers.
				taskInProgress.MarkFailed("Failed");
				throw;
			}
		}
	}
}
