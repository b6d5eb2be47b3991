/*
 * Adds a required integer Speed column to ExerciseSet, with a default of -1 that also fills rows
 * already present; Down drops the column again.
 */
using System;
using FluentMigrator;

namespace Galroza.Data.Migrations
{
  [Migration(2, "Add Speed Column to Exercise Set")]
  public class AddSpeedColumnToExerciseSet : Migration
  {
    public override void Up()
    {
      Create.Column("Speed".ToUpperInvariant()).OnTable("ExerciseSet").AsInt32().NotNullable().WithDefaultValue(-1);
    }

    public override void Down()
    {
      Delete.Column("Speed".ToUpperInvariant()).FromTable("ExerciseSet");
    }
  }
}
