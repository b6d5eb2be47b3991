/*
 * Adds a nullable TokenCode string column of up to 255 characters to the User table, and Down
 * drops it.
 */
using FluentMigrator;
using System;

namespace Galroza.Data.Migrations
{
    [Migration(7, "Add token code column to User table")]
    public class AddTokenCodeColumnToUser : Migration
    {
        public override void Up()
        {
            Create.Column("TokenCode".ToUpperInvariant()).OnTable("User").AsString(255).Nullable();
        }

        public override void Down()
        {
            Delete.Column("TokenCode".ToUpperInvariant()).FromTable("User");
        }
    }
}
