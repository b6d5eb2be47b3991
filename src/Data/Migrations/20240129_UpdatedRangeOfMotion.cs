/*
 * Creates the RangeOfMotion2 table with its own id sequence, and links ExerciseSet rows to it
 * through a new nullable foreign key column and a nullable RomCloudId string. Column names are
 * upper-cased with ToUpperInvariant, while table and constraint names keep the case they are
 * written in. Down reverses the steps in dependency order: the foreign key first, then the
 * ExerciseSet columns, then the sequence and finally the table, because the table could not be
 * dropped while the key still referenced it.
 */
using System;
using FluentMigrator;

namespace Galroza.Data.Migrations
{
    [Migration(16, "Added RangeOfMotion2 Table and updated ExerciseSet table")]
    public class UpdatedRangeOfMotion : Migration
    {
        public override void Up()
        {
            // StartPosition and EndPosition are the only nullable columns; DECIMAL(5,3) holds two
            // integer digits and three decimals, e.g. 12.345.
            Create.Table("RangeOfMotion2")
                .WithColumn("Id".ToUpperInvariant()).AsInt32().NotNullable().PrimaryKey()
                .WithColumn("User_id".ToUpperInvariant()).AsInt32().ForeignKey("fk_rangeofmotion2_user_id", "User", "Id".ToUpperInvariant())
                .WithColumn("CloudId".ToUpperInvariant()).AsString(255).NotNullable()
                .WithColumn("MachineGuid".ToUpperInvariant()).AsString(255).NotNullable()
                .WithColumn("LocationId".ToUpperInvariant()).AsInt32().WithDefaultValue(0).NotNullable()
                .WithColumn("RangeType".ToUpperInvariant()).AsString(40).WithDefaultValue("Automatic").NotNullable()
                .WithColumn("Exercise".ToUpperInvariant()).AsInt32().NotNullable()
                .WithColumn("StartPosition".ToUpperInvariant()).AsDecimal(5, 3)
                .WithColumn("EndPosition".ToUpperInvariant()).AsDecimal(5, 3)
                .WithColumn("Confirmed".ToUpperInvariant()).AsInt16().NotNullable()
                .WithColumn("DateCreated".ToUpperInvariant()).AsDateTime().NotNullable()
                .WithColumn("DateSynced".ToUpperInvariant()).AsDateTime().NotNullable().WithDefaultValue(DateTime.MinValue);

            // The Id column has no auto-increment of its own, so ids for this table come from this
            // separate sequence.
            Create.Sequence("rangeofmotion2_id".ToUpperInvariant());

            // This column is nullable, so existing exercise sets need no range of motion row.
            Create.Column("RangeOfMotion2_id".ToUpperInvariant())
                .OnTable("ExerciseSet")
                .AsInt32()
                .Nullable();

            Create.Column("RomCloudId".ToUpperInvariant())
                .OnTable("ExerciseSet")
                .AsString(255)
                .Nullable();

            Create.ForeignKey("fk_exerciseset_rangeofmotion2_id")
                .FromTable("ExerciseSet")
                .ForeignColumn("RangeOfMotion2_id".ToUpperInvariant())
                .ToTable("RangeOfMotion2")
                .PrimaryColumn("Id".ToUpperInvariant());
        }

        public override void Down()
        {
            Delete.ForeignKey("fk_exerciseset_rangeofmotion2_id").OnTable("ExerciseSet");
            Delete.Column("RangeOfMotion2_id".ToUpperInvariant()).FromTable("ExerciseSet");
            Delete.Column("RomCloudId".ToUpperInvariant()).FromTable("ExerciseSet");
            Delete.Sequence("rangeofmotion2_id".ToUpperInvariant());
            Delete.Table("RangeOfMotion2");
        }
    }
}
