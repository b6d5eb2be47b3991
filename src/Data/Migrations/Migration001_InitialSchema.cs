/*
 * Builds the first database schema with FluentMigrator: a User table, four tables (PinAuth,
 * ExerciseSet, UserWeight, WorkoutNote) that each point back to User through a User_id foreign
 * key, and five sequences, one per table, for id values. Column and sequence names pass through
 * ToUpperInvariant, so they are stored upper case, while table names keep their mixed case. Down
 * undoes Up by dropping the child tables before User, then the sequences.
 */
using System;
using FluentMigrator;

namespace Galroza.Data.Migrations
{
  [Migration(1, "Initial Schema")]
  public class InitialSchema : Migration
  {
    public override void Up()
    {
      // User is created first because the foreign keys declared later name it. Its Id is a plain
      // integer key with no auto-increment, so ids have to come from elsewhere, such as the
      // sequences created below.
      Create.Table("User")
        .WithColumn("Id".ToUpperInvariant()).AsInt32().NotNullable().PrimaryKey()
        .WithColumn("CreateDate".ToUpperInvariant()).AsDateTime()
        .WithColumn("ModifyDate".ToUpperInvariant()).AsDateTime()
        .WithColumn("ClientId".ToUpperInvariant()).AsString(255).Nullable()
        .WithColumn("FirstName".ToUpperInvariant()).AsString(255).Nullable()
        .WithColumn("LastName".ToUpperInvariant()).AsString(255).Nullable()
        .WithColumn("Gender".ToUpperInvariant()).AsString(1).Nullable()
        .WithColumn("Waiver".ToUpperInvariant()).AsBoolean()
        .WithColumn("Height".ToUpperInvariant()).AsInt32()
        .WithColumn("BirthDate".ToUpperInvariant()).AsDateTime();

      // The trailing Unique applies to the last column in the chain, User_id, so each user can
      // have at most one PinAuth row.
      Create.Table("PinAuth")
        .WithColumn("Id".ToUpperInvariant()).AsInt32().PrimaryKey()
        .WithColumn("Pin".ToUpperInvariant()).AsString(15)
        .WithColumn("User_id".ToUpperInvariant()).AsInt32().ForeignKey("fk_pinauth_user_id", "User", "Id".ToUpperInvariant())
        .Unique();

      // ProtocolParameter and Protocol get database defaults of 40 and 0, so inserts that leave
      // them out still fill those columns.
      Create.Table("ExerciseSet")
        .WithColumn("Id".ToUpperInvariant()).AsInt32().NotNullable().PrimaryKey()
        .WithColumn("ExerciseDate".ToUpperInvariant()).AsDateTime()
        .WithColumn("MaxLoad".ToUpperInvariant()).AsDouble()
        .WithColumn("Intensity".ToUpperInvariant()).AsDouble()
        .WithColumn("Exercise".ToUpperInvariant()).AsInt32()
        .WithColumn("Session".ToUpperInvariant()).AsInt64()
        .WithColumn("ElapsedSeconds".ToUpperInvariant()).AsDouble()
        .WithColumn("SerializedDetailedData".ToUpperInvariant()).AsBinary().Nullable()
        .WithColumn("ProtocolParameter".ToUpperInvariant()).AsInt32().WithDefaultValue(40)
        .WithColumn("Notes".ToUpperInvariant()).AsAnsiString().Nullable()
        .WithColumn("LastUpdate".ToUpperInvariant()).AsDateTime()
        .WithColumn("Protocol".ToUpperInvariant()).AsInt32().WithDefaultValue(0)
        .WithColumn("Deleted".ToUpperInvariant()).AsBoolean()
        .WithColumn("User_id".ToUpperInvariant()).AsInt32().ForeignKey("fk_exerciseset_user_id", "User", "Id".ToUpperInvariant());

      Create.Table("UserWeight")
        .WithColumn("Id".ToUpperInvariant()).AsInt32().PrimaryKey()
        .WithColumn("WeighInDate".ToUpperInvariant()).AsDateTime()
        .WithColumn("Weight".ToUpperInvariant()).AsInt32()
        .WithColumn("User_id".ToUpperInvariant()).AsInt32().ForeignKey("fk_userweight_user_id", "User", "Id".ToUpperInvariant());

      Create.Table("WorkoutNote")
        .WithColumn("Id".ToUpperInvariant()).AsInt32().PrimaryKey()
        .WithColumn("NoteDate".ToUpperInvariant()).AsDateTime()
        .WithColumn("Notes".ToUpperInvariant()).AsAnsiString()
        .WithColumn("User_id".ToUpperInvariant()).AsInt32().ForeignKey("fk_workoutnote_user_id", "User", "Id".ToUpperInvariant());

      // The sequences are created apart from the tables and are not tied to any column; the ORM
      // mappings draw ids from them by name.
      Create.Sequence("user_id".ToUpperInvariant());
      Create.Sequence("exerciseset_id".ToUpperInvariant());
      Create.Sequence("userweight_id".ToUpperInvariant());
      Create.Sequence("workoutnote_id".ToUpperInvariant());
      Create.Sequence("pinauth_id".ToUpperInvariant());
    }

    public override void Down()
    {
      // Child tables are dropped first, because dropping User while their foreign keys still
      // reference it would fail.
      Delete.Table("WorkoutNote");
      Delete.Table("UserWeight");
      Delete.Table("ExerciseSet");
      Delete.Table("PinAuth");
      Delete.Table("User");
      Delete.Sequence("user_id".ToUpperInvariant());
      Delete.Sequence("exerciseset_id".ToUpperInvariant());
      Delete.Sequence("userweight_id".ToUpperInvariant());
      Delete.Sequence("workoutnote_id".ToUpperInvariant());
      Delete.Sequence("pinauth_id".ToUpperInvariant());
    }
  }
}
