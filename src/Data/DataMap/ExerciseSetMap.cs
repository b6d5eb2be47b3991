/*
 * Maps exercise sets onto the Workout table, renaming several columns, storing enum-like values as
 * integers and detailed data through a custom serializing type.
 */
using System;
using Galroza.Data.CustomType;
using Galroza.Data.Domain;
using FluentNHibernate.Mapping;

namespace Galroza.Data.DataMap
{
    /// <summary>
    /// FluentNH mapping for <see cref="ExerciseSet"/>
    /// </summary>
    public class ExerciseSetMap : ClassMap<ExerciseSet>
    {
        public ExerciseSetMap()
        {
            Table("Workout");

            Id(x => x.Id).GeneratedBy.Native();
            Map(x => x.ExerciseDate).Column("Date");
            Map(x => x.MaxLoad).Column("MaxLoad");
            // Intensity is read from and written to the column named AvgLoad.
            Map(x => x.Intensity).Column("AvgLoad");
            // Exercise and Protocol are both stored as Int32 columns.
            Map(x => x.Exercise).CustomType("Int32");
            Map(x => x.Session);
            Map(x => x.ElapsedSeconds);
            Map(x => x.DetailedData).CustomType<SerializedGraphData>().Column("SerializedDetailedData");
            // Default 40 only sets the column default in the schema NHibernate generates.
            Map(x => x.ProtocolParameter)
                .Column("SelectedInroadPercentage")
                .Default("40");
            Map(x => x.Notes).CustomType("String");
            Map(x => x.LastUpdate);
            Map(x => x.Protocol).CustomType("Int32").Default("0");
            Map(x => x.Deleted);

            // Every set must have a user, and saving a set never cascades to that user.
            References(x => x.User)
                .Column("User")
                .Cascade.None()
                .Not.Nullable();
        }
    }
}
