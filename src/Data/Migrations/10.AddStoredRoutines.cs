/*
 * Adds a StoredRoutine table and its own STOREDROUTINE_ID sequence, and sets up soft-delete flags
 * on the User and ExerciseSet tables. Every table and column name is passed through
 * ToUpperInvariant, so the database objects are created in upper case. Up adds a 16-bit Deleted
 * column to User and replaces the ExerciseSet Deleted column with a 16-bit one defaulting to 0.
 * Down drops the new table, the User column and the sequence, then gives ExerciseSet back a
 * boolean Deleted column defaulting to false.
 */
using FluentMigrator;

namespace Galroza.Data.Migrations
{
    [Migration(10, "Add Stored Routines")]
    public class AddStoredRoutines : Migration
    {
        public override void Up()
        {
            // Id is a plain non-null integer primary key with no identity setting; the sequence
            // created after the table is a separate object.
            Create.Table("StoredRoutine")
                .WithColumn("Id".ToUpperInvariant()).AsInt32().NotNullable().PrimaryKey() // identifier
                .WithColumn("PreferredRoutineId".ToUpperInvariant()).AsInt32().WithDefaultValue(-1) // PreferredRoutineId
                .WithColumn("StartTime".ToUpperInvariant()).AsDateTime() // Starttime
                .WithColumn("ProtocolIsLocked".ToUpperInvariant()).AsInt16().NotNullable() /* 0=false,1=true */
                .WithColumn("LatestExerciseIndex".ToUpperInvariant()).AsInt32().NotNullable().WithDefaultValue(0) // LatestExerciseIndex
                .WithColumn("SerializedExercises".ToUpperInvariant()).AsBinary().NotNullable() // SerializedExercises
                .WithColumn("User_id".ToUpperInvariant()).AsInt32().ForeignKey("fk_storedroutine_user_id", "User", "Id".ToUpperInvariant());
            Create.Sequence("storedroutine_id".ToUpperInvariant());

            // Soft delete 2 tables
            Create.Column("Deleted".ToUpperInvariant()).OnTable("User").AsInt16().WithDefaultValue(false).NotNullable();
            // Dropping and re-adding the column changes its type, but the values it held are
            // discarded and every existing row takes the default of 0.
            Delete.Column("Deleted".ToUpperInvariant()).FromTable("ExerciseSet");
            Create.Column("Deleted".ToUpperInvariant()).OnTable("ExerciseSet").AsInt16().WithDefaultValue(0);
        }

        public override void Down()
        {
            Delete.Table("StoredRoutine");
            Delete.Column("Deleted".ToUpperInvariant()).FromTable("User");
            Delete.Sequence("storedroutine_id".ToUpperInvariant());
            // Down swaps the column back the same way, so any soft-delete flags set since Up are
            // lost.
            Delete.Column("Deleted".ToUpperInvariant()).FromTable("ExerciseSet");
            Create.Column("Deleted".ToUpperInvariant()).OnTable("ExerciseSet").AsBoolean().WithDefaultValue(false);
        }
    }
}
