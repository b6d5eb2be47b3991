/*
 * Adds five ExerciseSet columns: a hardware revision number, a 16-bit motion-controller flag, a
 * short rep scheme name, and two wide ANSI text columns for rep scheme data and event stream data.
 * Down drops all five columns.
 */
using System;
using FluentMigrator;

namespace Galroza.Data.Migrations
{
    [Migration(13, "Added columns for newer servo/motion controlled variables")]
    public class AddServoParamsToExerciseSet : Migration
    {
        public override void Up()
        {
            /* Add newer columns */
            Create.Column("HardwareRevision".ToUpperInvariant()).OnTable("ExerciseSet").AsInt32().NotNullable()
                .WithDefaultValue(0);
            // The flag is stored as a 16-bit integer and is 0 on existing rows.
            Create.Column("MotionControllerEnabled".ToUpperInvariant()).OnTable("ExerciseSet").AsInt16().WithDefaultValue(0).NotNullable();
            Create.Column("RepScheme".ToUpperInvariant()).OnTable("ExerciseSet").AsString(80).Nullable();
            // int.MaxValue is the largest size the builder accepts for a column.
            Create.Column("RepSchemeData".ToUpperInvariant()).OnTable("ExerciseSet").AsAnsiString(int.MaxValue).Nullable(); // Should be large
            Create.Column("EventStreamData".ToUpperInvariant()).OnTable("ExerciseSet").AsAnsiString(int.MaxValue).Nullable(); // Should be large.
        }

        public override void Down()
        {
            Delete.Column("HardwareRevision".ToUpperInvariant()).FromTable("ExerciseSet");
            Delete.Column("MotionControllerEnabled".ToUpperInvariant()).FromTable("ExerciseSet");
            Delete.Column("RepScheme".ToUpperInvariant()).FromTable("ExerciseSet");
            Delete.Column("RepSchemeData".ToUpperInvariant()).FromTable("ExerciseSet");
            Delete.Column("EventStreamData".ToUpperInvariant()).FromTable("ExerciseSet");
        }
    }
}
