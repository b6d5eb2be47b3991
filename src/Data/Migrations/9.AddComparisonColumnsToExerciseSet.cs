/*
 * Lets an ExerciseSet row refer to another set through a nullable ComparisonSet_id column backed
 * by a foreign key, and adds a ComparisonCloudId string column.
 */
using FluentMigrator;

namespace Galroza.Data.Migrations
{
    [Migration(9, "Add Comparison Columns to Exercise Set")]
    public class AddComparisonColumnsToExerciseSet : Migration
    {
        public override void Up()
        {
            /* Add comparison columns */
            Create.Column("ComparisonSet_id".ToUpperInvariant()).OnTable("ExerciseSet").AsInt32().Nullable();
            Create.Column("ComparisonCloudId".ToUpperInvariant()).OnTable("ExerciseSet").AsString(255).Nullable();
            // The key points back at the same table, so ComparisonSet_id can only hold the Id of
            // an existing ExerciseSet row or null.
            Create.ForeignKey("fk_exerciseset_comparisonset_id")
                .FromTable("ExerciseSet").ForeignColumn("ComparisonSet_id".ToUpperInvariant())
                .ToTable("ExerciseSet").PrimaryColumn("Id".ToUpperInvariant());
        }

        public override void Down()
        {
            // The constraint is dropped before the ComparisonSet_id column that it depends on.
            Delete.ForeignKey("fk_exerciseset_comparisonset_id").OnTable("ExerciseSet");
            Delete.Column("ComparisonSet_id".ToUpperInvariant()).FromTable("ExerciseSet");
            Delete.Column("ComparisonCloudId".ToUpperInvariant()).FromTable("ExerciseSet");
        }
    }
}
