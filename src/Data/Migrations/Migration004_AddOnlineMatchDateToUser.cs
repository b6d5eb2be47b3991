/*
 * Adds an OnlineMatchDate column to User whose default is DateTime.MinValue, which also fills rows
 * already present; Down drops the column.
 */
using System;

using FluentMigrator;

namespace Galroza.Data.Migrations
{
  [Migration(4, "Add online match date column to User table")]
  public class AddOnlineMatchDateToUser : Migration
  {
    public AddOnlineMatchDateToUser()
    {
    }

    public override void Up()
    {
      Create.Column("OnlineMatchDate".ToUpperInvariant()).OnTable("User").AsDateTime().WithDefaultValue(DateTime.MinValue);
    }

    public override void Down()
    {
      Delete.Column("OnlineMatchDate".ToUpperInvariant()).FromTable("User");
    }
  }
}
