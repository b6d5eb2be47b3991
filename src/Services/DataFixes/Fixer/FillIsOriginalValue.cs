/*
 * Fills the IsOriginal flag on exercise sets that have none. Sets recorded on this machine become
 * original; sets from other machines or with a cloud id become not original. Which rules apply
 * depends on whether MachineOptions holds both a location id and a machine guid.
 */
using System.Collections.Generic;
using Galroza.Config;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Util.Wpf;

namespace Galroza.Services.DataFixes.Fixer
{
	public class FillIsOriginalValue : IDataFixer
	{
		public string Title { get; } = "Marking exercises as original or downloaded...";

		public bool NeedsThisFix(IDaoFactory factory, MachineOptions options)
		{
			return factory.Get<ExerciseSetDao>().AnySetsWithoutIsOriginal();
		}

		public void ApplyFix(IDaoFactory factory, MachineOptions options, TaskDescription taskInProgress)
		{
			try
			{
				var exerciseDao = factory.Get<ExerciseSetDao>();
				// With both identifiers known, a set counts as original only if it matches this
				// location and guid and has no CloudId.
				if (options.HasLocationId() && options.MachineGuid != null)
				{
					exerciseDao.HqlUpdate(
						"UPDATE ExerciseSet SET IsOriginal=true WHERE LocationId=:locationId AND MachineGuid = :machineGuid AND CloudId IS NULL AND IsOriginal IS NULL",
						new Dictionary<string, object> { { "locationId", options.LocationId }, { "machineGuid", options.MachineGuid } }
					);

					// Runs after the first update, so only sets still unflagged become false. Sets
					// with a null MachineGuid do not satisfy != and remain unset here.
					exerciseDao.HqlUpdate(
						"UPDATE ExerciseSet SET IsOriginal=false WHERE MachineGuid != :machineGuid AND IsOriginal IS NULL",
						new Dictionary<string, object> { { "machineGuid", options.MachineGuid } }
					);

					exerciseDao.HqlUpdate(
						"UPDATE ExerciseSet SET IsOriginal=false WHERE CloudId IS NOT NULL AND IsOriginal IS NULL"
					);
				}
				else
				{
					// Without both identifiers, only sets at location 0 or -1 with no CloudId are
					// marked original: first those with no guid, then those whose guid equals the
					// configured one. All other sets stay unset.
					exerciseDao.HqlUpdate(
						"UPDATE ExerciseSet SET IsOriginal=true WHERE (LocationId=0 OR LocationId=-1) AND MachineGuid IS NULL AND CloudId IS NULL AND IsOriginal IS NULL"
					);

					exerciseDao.HqlUpdate(
						"UPDATE ExerciseSet SET IsOriginal=true WHERE (LocationId=0 OR LocationId=-1) AND MachineGuid = :machineGuid AND CloudId IS NULL AND IsOriginal IS NULL",
						new Dictionary<string, object> { { "machineGuid", options.MachineGuid } }
					);
				}

				taskInProgress.MarkDone("Done");
			}
			catch
			{
				taskInProgress.MarkFailed("Failed");
			}
		}
	}
}
