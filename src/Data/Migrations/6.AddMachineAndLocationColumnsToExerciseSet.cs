/*
 * Adds a nullable MachineGuid string column and a non-null LocationId integer column to
 * ExerciseSet.
 */
using FluentMigrator;


namespace Galroza.Data.Migrations
{
    [Migration(6, "Add Machine GUID and Location ID columns to ExerciseSet table.")]
    public class AddMachineAndLocationColumnsToExerciseSet : Migration
    {
        public override void Up()
        {
            Create.Column("MachineGuid".ToUpperInvariant()).OnTable("ExerciseSet").AsString(255).Nullable();
            // Existing rows get -1, because a non-null column must hold some value.
            Create.Column("LocationId".ToUpperInvariant()).OnTable("ExerciseSet").AsInt32().WithDefaultValue(-1).NotNullable();
        }

        public override void Down()
        {
            Delete.Column("MachineGuid".ToUpperInvariant()).FromTable("ExerciseSet");
            Delete.Column("LocationId".ToUpperInvariant()).FromTable("ExerciseSet");
        }
    }
}
