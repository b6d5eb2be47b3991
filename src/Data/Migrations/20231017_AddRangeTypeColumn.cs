/*
 * Adds a non-nullable RANGETYPE string column of up to 40 characters to RangeOfMotion; the
 * "Automatic" default fills existing rows so the constraint holds.
 */
using FluentMigrator;

namespace Galroza.Data.Migrations
{
    [Migration(14, "Added Range Type to Range of Motion")]
    public class AddRangeTypeColumn : Migration
    {
        public override void Up()
        {
            Create.Column("RangeType".ToUpperInvariant())
                  .OnTable("RangeOfMotion")
                  .AsString(40)
                  .WithDefaultValue("Automatic")
                  .NotNullable();
        }

        public override void Down()
        {
            Delete.Column("RangeType".ToUpperInvariant()).FromTable("RangeOfMotion");
        }
    }
}
