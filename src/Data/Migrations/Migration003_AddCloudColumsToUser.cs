/*
 * Adds two columns to User: a nullable CloudId string of up to 255 characters and a required
 * LastPastUserDataUpdate date. Down removes both.
 */
using System;
using FluentMigrator;

namespace Galroza.Data.Migrations
{
  [Migration(3, "Add cloud columns to user table -- Cloud ID and Last Past User Data Update")]
  public class AddCloudColumsToUser : Migration
  {
    public override void Up()
    {
      Create.Column("CloudId".ToUpperInvariant()).OnTable("User").AsString(255).Nullable();
      // A NOT NULL column added to a table that already holds rows needs a value for them, so
      // DateTime.MinValue fills each existing row.
      Create.Column("LastPastUserDataUpdate".ToUpperInvariant()).OnTable("User").AsDateTime().NotNullable().WithDefaultValue(DateTime.MinValue);
    }

    public override void Down()
    {
      Delete.Column("CloudId".ToUpperInvariant()).FromTable("User");
      Delete.Column("LastPastUserDataUpdate".ToUpperInvariant()).FromTable("User");
    }
  }
}
