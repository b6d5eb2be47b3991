/*
 * Creates the EstopStatusEvent table, which holds an integer Status and a text Context for each
 * event along with cloud and machine identifiers and timestamps, plus a separate sequence for its
 * ids; Down drops both.
 */
using System;
using FluentMigrator;

namespace Galroza.Data.Migrations
{
    [Migration(18, "Added the Estop Status Events table")]
    public class AddEstopStatusEvents : Migration
    {
        public override void Up()
        {
            // DateSynced is not nullable and defaults to DateTime.MinValue when no value is given;
            // Context is an ANSI string sized with int.MaxValue.
            Create.Table("EstopStatusEvent")
                  .WithColumn("Id".ToUpperInvariant()).AsInt32().NotNullable().PrimaryKey()
                  .WithColumn("CloudId".ToUpperInvariant()).AsString(255).NotNullable()
                  .WithColumn("MachineGuid".ToUpperInvariant()).AsString(255).NotNullable()
                  .WithColumn("DateCreated".ToUpperInvariant()).AsDateTime().NotNullable()
                  .WithColumn("DateSynced".ToUpperInvariant()).AsDateTime().NotNullable().WithDefaultValue(DateTime.MinValue)
                  .WithColumn("Context".ToUpperInvariant()).AsAnsiString(int.MaxValue).NotNullable()
                  .WithColumn("Status".ToUpperInvariant()).AsInt32().NotNullable();

            Create.Sequence("estopstatusevent_id".ToUpperInvariant());
        }

        public override void Down()
        {
            Delete.Table("EstopStatusEvent");
            Delete.Sequence("estopstatusevent_id".ToUpperInvariant());
        }
    }
}
