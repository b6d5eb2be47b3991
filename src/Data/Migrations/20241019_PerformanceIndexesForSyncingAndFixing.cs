/*
 * Adds indexes and columns to ExerciseSet and User for data fixes on startup and for syncing. The
 * IsOriginal index and the multi-column index come from extension helpers, while the computed
 * column and the expression index are raw SQL. Down removes these objects by name.
 */
using Galroza.Data.Extensions;
using FluentMigrator;

namespace Galroza.Data.Migrations
{
    [Migration(19, "Indexes to increase performance of data fixes on startup and data syncing")]
    public class PerformanceIndexesForSyncingAndFixing : Migration
    {
        public override void Up()
        {
            this.CreateSingleColumnIndex("ExerciseSet", "IsOriginal");

            Create.Column(FirstDataDownloadColumnName)
               .OnTable("User")
               .AsInt16()
               .WithDefaultValue(0)
               .NotNullable();

            // NEEDSSYNCING is 1 when a set has no CLOUDID. When the set has a CLOUDID and
            // LASTCLOUDUPDATE is earlier than LASTUPDATE, the value is 1 only if the owning User
            // row has a CLOUDID, and 0 otherwise. In every other case it is 0. For example, a set
            // edited after its last upload, whose user has no cloud id, gives 0.
            Execute.Sql(
               $"ALTER TABLE \"ExerciseSet\" ADD {NeedsSyncingColumnName} " +
               "COMPUTED BY (iif(CLOUDID IS NULL, 1, iif (LASTCLOUDUPDATE < LASTUPDATE, (select iif(\"User\".CLOUDID IS NULL, 0, 1) FROM \"User\" WHERE USER_ID = \"User\".ID), 0)))");

            // The index is built on the same expression as the computed column, not on the column
            // itself.
            Execute.Sql(
                "CREATE INDEX EXERCISESET_SYNCFINDING ON \"ExerciseSet\" COMPUTED BY (iif(CLOUDID IS NULL, 1, iif (LASTCLOUDUPDATE < LASTUPDATE, (select iif(\"User\".CLOUDID IS NULL, 0, 1) FROM \"User\" WHERE USER_ID = \"User\".ID), 0)))");

            // Covers USER_ID, COMPARISONSET_ID and ID, in that order.
            this.CreateMultiColumnIndex("ExerciseSet", "ExerciseSet_SortedSyncFinding", ("User_id", true), ("ComparisonSet_id", true), ("Id", true));
        }

        public override void Down()
        {
            this.DeleteSingleColumnIndex("ExerciseSet", "IsOriginal");
            Delete.Column(FirstDataDownloadColumnName).FromTable("User");
            Delete.Column(NeedsSyncingColumnName).FromTable("ExerciseSet");
            this.DeleteMultiColumnIndex("ExerciseSet", "ExerciseSet_SyncFinding");
            this.DeleteMultiColumnIndex("ExerciseSet", "ExerciseSet_SortedSyncFinding");
        }

        private string FirstDataDownloadColumnName { get; } = "FirstDownloadCompleted".ToUpperInvariant();

        private string NeedsSyncingColumnName { get; } = "NeedsSyncing".ToUpperInvariant();
    }
}
