/*
 * Adds a LastDataDownloaded date-time column to User, and Down removes it.
 */
using FluentMigrator;
using System;

namespace Galroza.Data.Migrations
{
    [Migration(8, "Add Last Data Downloaded Column to User table")]
    public class AddLastDataDownloadedToUser : Migration
    {
        public override void Up()
        {
            // Existing rows are set to DateTime.MinValue; the column's nullability is left
            // unspecified.
            Create.Column("LastDataDownloaded".ToUpperInvariant()).OnTable("User").AsDateTime().WithDefaultValue(DateTime.MinValue);
        }

        public override void Down()
        {
            Delete.Column("LastDataDownloaded".ToUpperInvariant()).FromTable("User");
        }
    }
}
