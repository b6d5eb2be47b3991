/*
 * Adds a single-column index to each of ten ExerciseSet columns and seven User columns through the
 * CreateSingleColumnIndex and DeleteSingleColumnIndex extensions on Migration. Up and Down name
 * the same seventeen table and column pairs in the same order, so rolling back removes exactly the
 * indexes this migration added. Several of the indexed columns are created by lower-numbered
 * migrations, and FluentMigrator applies migrations in version order, so those columns already
 * exist when this one runs.
 */
using Galroza.Data.Extensions;
using FluentMigrator;

namespace Galroza.Data.Migrations
{
    [Migration(11, "Add Indices to the Database")]
    public class AddIndicesToDatabase: Migration
    {
        public override void Up()
        {
            // ExerciseSet Indices
            this.CreateSingleColumnIndex("ExerciseSet", "Protocol");
            this.CreateSingleColumnIndex("ExerciseSet", "ExerciseDate");
            this.CreateSingleColumnIndex("ExerciseSet", "Exercise");
            // CloudId, LastCloudUpdate and MachineType come from migration 5, MachineGuid and
            // LocationId from migration 6, and ComparisonCloudId from migration 9.
            this.CreateSingleColumnIndex("ExerciseSet", "CloudId");
            this.CreateSingleColumnIndex("ExerciseSet", "ComparisonCloudId");
            this.CreateSingleColumnIndex("ExerciseSet", "LastUpdate");
            this.CreateSingleColumnIndex("ExerciseSet", "LastCloudUpdate");
            this.CreateSingleColumnIndex("ExerciseSet", "MachineGuid");
            this.CreateSingleColumnIndex("ExerciseSet", "MachineType");
            this.CreateSingleColumnIndex("ExerciseSet", "LocationId");

            // User Indices
            this.CreateSingleColumnIndex("User", "FirstName");
            this.CreateSingleColumnIndex("User", "LastName");
            this.CreateSingleColumnIndex("User", "CloudId");
            // LastDataDownloaded is added by migration 8 and TokenCode by migration 7.
            this.CreateSingleColumnIndex("User", "LastDataDownloaded");
            this.CreateSingleColumnIndex("User", "TokenCode");
            this.CreateSingleColumnIndex("User", "LastPastUserDataUpdate");
            this.CreateSingleColumnIndex("User", "OnlineMatchDate");
        }

        /// <summary>
        /// Every pair here must match one in Up; a pair added to only one of the two methods leaves
        /// an extra index after rollback or asks Down to delete an index that was never created.
        /// </summary>
        public override void Down()
        {
            // ExerciseSet Indices
            this.DeleteSingleColumnIndex("ExerciseSet", "Protocol");
            this.DeleteSingleColumnIndex("ExerciseSet", "ExerciseDate");
            this.DeleteSingleColumnIndex("ExerciseSet", "Exercise");
            this.DeleteSingleColumnIndex("ExerciseSet", "CloudId");
            this.DeleteSingleColumnIndex("ExerciseSet", "ComparisonCloudId");
            this.DeleteSingleColumnIndex("ExerciseSet", "LastUpdate");
            this.DeleteSingleColumnIndex("ExerciseSet", "LastCloudUpdate");
            this.DeleteSingleColumnIndex("ExerciseSet", "MachineGuid");
            this.DeleteSingleColumnIndex("ExerciseSet", "MachineType");
            this.DeleteSingleColumnIndex("ExerciseSet", "LocationId");

            // User Indices
            this.DeleteSingleColumnIndex("User", "FirstName");
            this.DeleteSingleColumnIndex("User", "LastName");
            this.DeleteSingleColumnIndex("User", "CloudId");
            this.DeleteSingleColumnIndex("User", "LastDataDownloaded");
            this.DeleteSingleColumnIndex("User", "TokenCode");
            this.DeleteSingleColumnIndex("User", "LastPastUserDataUpdate");
            this.DeleteSingleColumnIndex("User", "OnlineMatchDate");
        }
    }
}
