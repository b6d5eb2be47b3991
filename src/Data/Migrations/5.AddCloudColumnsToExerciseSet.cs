/*
 * Adds the cloud tracking columns CloudId, LastCloudUpdate and MachineType to ExerciseSet, and
 * drops them again in Down.
 */
using FluentMigrator;
using System;

namespace Galroza.Data.Migrations
{
    [Migration(5, "Add Cloud Columns to Exercise Set table")]
    public class AddCloudColumnsToExerciseSet : Migration
    {
        public override void Up()
        {
            Create.Column("CloudId".ToUpperInvariant()).OnTable("ExerciseSet").AsString(255).Nullable();
            // A non-null column added to a table that has rows needs a default; DateTime.MinValue
            // fills existing rows.
            Create.Column("LastCloudUpdate".ToUpperInvariant()).OnTable("ExerciseSet").AsDateTime().NotNullable().WithDefaultValue(DateTime.MinValue);
            Create.Column("MachineType".ToUpperInvariant()).OnTable("ExerciseSet").AsInt32().WithDefaultValue(0);
        }

        public override void Down()
        {
            Delete.Column("CloudId".ToUpperInvariant()).FromTable("ExerciseSet");
            Delete.Column("LastCloudUpdate".ToUpperInvariant()).FromTable("ExerciseSet");
            Delete.Column("MachineType".ToUpperInvariant()).FromTable("ExerciseSet");
        }
    }
}
