/*
 * Stamps the configured hardware revision and a LastUpdate time on exercise sets belonging to this
 * machine. It applies only when a non-zero revision is configured and the DAO reports sets lacking
 * one for this guid and location.
 */
using System;
using System.Collections.Generic;
using Galroza.Config;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Util.Wpf;

namespace Galroza.Services.DataFixes.Fixer
{
	public class HardwareRevisionFixer : IDataFixer
	{
		public string Title { get; } = "Saving hardware revision to each set...";

		public bool NeedsThisFix(IDaoFactory factory, MachineOptions options)
		{
			return
				options.HardwareRevision != 0 &&
				factory.Get<ExerciseSetDao>().AnySetsWithoutHardwareRevision(options.MachineGuid, options.LocationId);
		}

		public void ApplyFix(IDaoFactory factory, MachineOptions options, TaskDescription taskInProgress)
		{
			try
			{
				var dao = factory.Get<ExerciseSetDao>();
				// With location -1 or no guid, sets having no guid and location -1 or 0 are
				// treated as this machine's. Otherwise only sets with the configured guid and
				// location are updated. Existing revisions are not checked, so every matching set
				// is overwritten.
				if (-1 == options.LocationId || options.MachineGuid == null)
				{
					dao.HqlUpdate(
						"UPDATE ExerciseSet SET HardwareRevision=:hwRevision, LastUpdate=:now WHERE MachineGuid IS NULL AND LocationId = -1",
						new Dictionary<string, object> { { "hwRevision", options.HardwareRevision }, { "now", DateTime.Now } }
					);

					dao.HqlUpdate(
						"UPDATE ExerciseSet SET HardwareRevision=:hwRevision, LastUpdate=:now WHERE MachineGuid IS NULL AND LocationId = 0",
						new Dictionary<string, object> { { "hwRevision", options.HardwareRevision }, { "now", DateTime.Now } }
					);
				}
				else
				{
					dao.HqlUpdate(
						"UPDATE ExerciseSet SET HardwareRevision=:hwRevision, LastUpdate=:now WHERE MachineGuid = :machineGuid AND LocationId = :locationId",
						new Dictionary<string, object>
						{
							{ "machineGuid", options.MachineGuid },
							{ "locationId", options.LocationId },
							{ "hwRevision", options.HardwareRevision },
							{ "now", DateTime.Now }
						});
				}

				taskInProgress.MarkDone("Done");
			}
			catch
			{
				// Rethrown after marking the task failed, which ends the fixer loop in
				// DataFixer.Execute.
				taskInProgress.MarkFailed("Failed");
				throw;
			}
		}
	}
}
