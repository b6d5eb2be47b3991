/*
 * Adds a nullable 16-bit integer ISORIGINAL flag column to ExerciseSet, so existing rows hold
 * null; Down removes it.
 */
using FluentMigrator;

namespace Galroza.Data.Migrations
{
    [Migration(15, "Added a flag for IsOriginal on exercise sets")]
    public class OriginalFlag : Migration
    {
        public override void Up()
        {
            Create.Column("IsOriginal".ToUpperInvariant()).OnTable("ExerciseSet").AsInt16().Nullable();
        }

        public override void Down()
        {
            Delete.Column("IsOriginal".ToUpperInvariant()).FromTable("ExerciseSet");
        }
    }
}
