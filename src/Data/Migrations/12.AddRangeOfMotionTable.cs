/*
 * Creates the RangeOfMotion table, keyed by an integer Id and linked to User through User_id,
 * together with a RANGEOFMOTION_ID sequence. Down removes both objects.
 */
using System;
using FluentMigrator;

namespace Galroza.Data.Migrations
{
    [Migration(12, "Add a table for storing range of motion")]
    public class AddRangeOfMotionTable : Migration
    {
        public override void Up()
        {
            Create.Table("RangeOfMotion")
                .WithColumn("Id".ToUpperInvariant()).AsInt32().NotNullable().PrimaryKey() // Id
                .WithColumn("MachineType".ToUpperInvariant()).AsInt32().WithDefaultValue(0).NotNullable() // MachineType
                .WithColumn("HardwareRevision".ToUpperInvariant()).AsInt32().WithDefaultValue(0).NotNullable() // HardwareRevision
                .WithColumn("Exercise".ToUpperInvariant()).AsInt32().NotNullable() // Exercise
                .WithColumn("User_id".ToUpperInvariant()).AsInt32().ForeignKey("fk_rangeofmotion_user_id", "User", "Id".ToUpperInvariant()) // User_Id
                .WithColumn("StartPosition".ToUpperInvariant()).AsDecimal(5, 3) // StartPosition
                .WithColumn("EndPosition".ToUpperInvariant()).AsDecimal(5, 3) // EndPosition
                .WithColumn("LastUpdate".ToUpperInvariant()).AsDateTime() // LastUpdate
                .WithColumn("LastCloudUpdate".ToUpperInvariant()).AsDateTime().NotNullable().WithDefaultValue(DateTime.MinValue) // LastCloudUpdate
                ;
            Create.Sequence("rangeofmotion_id".ToUpperInvariant());
        }

        public override void Down()
        {
            // The sequence is dropped first, the reverse of the order in which Up creates the two
            // objects.
            Delete.Sequence("rangeofmotion_id".ToUpperInvariant());
            Delete.Table("RangeOfMotion");
        }
    }
}
