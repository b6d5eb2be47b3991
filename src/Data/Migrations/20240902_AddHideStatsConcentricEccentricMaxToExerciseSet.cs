/*
 * Adds max-tracking and stats-visibility columns to ExerciseSet: a nullable integer MAXALGORITHM,
 * nullable double CONCENTRICMAX and ECCENTRICMAX columns, and a 16-bit HIDEFROMSTATS flag. Down
 * drops the same four columns.
 */
using FluentMigrator;

namespace Galroza.Data.Migrations
{
    [Migration(17, "Added columns for hiding stats, concentric and eccentric max, and max algorithm version")]
    public class AddHideStatsConcentricEccentricMaxToExerciseSet : Migration
    {
        public override void Up()
        {
            Create.Column("MaxAlgorithm".ToUpperInvariant())
                .OnTable("ExerciseSet")
                .AsInt32()
                .Nullable();

            Create.Column("ConcentricMax".ToUpperInvariant())
                .OnTable("ExerciseSet")
                .AsDouble()
                .Nullable();

            Create.Column("EccentricMax".ToUpperInvariant())
                .OnTable("ExerciseSet")
                .AsDouble()
                .Nullable();

            // Unlike the other three columns, this one is not nullable, so its default of 0 is
            // what allows it to be added to a table that already has rows; existing sets get 0.
            Create.Column("HideFromStats".ToUpperInvariant())
                .OnTable("ExerciseSet")
                .AsInt16()
                .WithDefaultValue(0)
                .NotNullable();
        }

        public override void Down()
        {
            Delete.Column("MaxAlgorithm".ToUpperInvariant())
                .FromTable("ExerciseSet");

            Delete.Column("ConcentricMax".ToUpperInvariant())
                .FromTable("ExerciseSet");

            Delete.Column("EccentricMax".ToUpperInvariant())
                .FromTable("ExerciseSet");

            Delete.Column("HideFromStats".ToUpperInvariant())
                .FromTable("ExerciseSet");
        }
    }
}
