/*
 * Maps the ExerciseSet domain class to its table with FluentNHibernate: a sequence-generated id,
 * scalar and enum columns, large text columns, and many-to-one links to the user, a comparison set
 * and a range of motion.
 */
using Galroza.Data.Domain;
using Galroza.Model;
using FluentNHibernate.Mapping;

namespace Galroza.Data.SaneDataMap
{
    public class ExerciseSetMap : ClassMap<Domain.ExerciseSet>
    {
        public ExerciseSetMap()
        {
            // Id 0 means unsaved, so the save path inserts rather than updates.
            Id(x => x.Id).GeneratedBy.Sequence("exerciseset_id").UnsavedValue(0);
            Map(x => x.ExerciseDate);
            Map(x => x.MaxLoad);
            Map(x => x.Intensity);
            Map(x => x.Exercise).CustomType<ExerciseType>();
            Map(x => x.Session);
            Map(x => x.ElapsedSeconds);
            // Graph data is converted by the SerializedGraphData custom type into the
            // SerializedDetailedData column and is only loaded when the property is first read.
            Map(x => x.DetailedData).CustomType<CustomType.SerializedGraphData>().Column("SerializedDetailedData").LazyLoad();
            Map(x => x.ProtocolParameter).Default("40");
            Map(x => x.Notes).CustomType("StringClob");
            Map(x => x.LastUpdate);
            Map(x => x.Protocol).CustomType<ProtocolType>().Default("0");
            Map(x => x.Deleted);
            Map(x => x.Speed).CustomType("Int32").Default("-1").Not.Nullable(); // Movement speed (Min-Max)
            Map(x => x.CloudId);
            Map(x => x.RomCloudId).Nullable();
            Map(x => x.LastCloudUpdate);
            Map(x => x.MachineType).CustomType<MachineType>().Default("0");
            Map(x => x.MachineGuid).Nullable();
            // The -1 default stands for no location; the save in ExerciseSetDaoDataService
            // replaces -1 with the machine's configured location.
            Map(x => x.LocationId).CustomType("Int32").Default("-1").Not.Nullable();
            Map(x => x.ComparisonCloudId).Nullable();
            Map(x => x.HardwareRevision).CustomType<HardwareRevision>().Default("0");
            Map(x => x.MotionControllerEnabled);
            Map(x => x.RepScheme).Length(80).Nullable();
            Map(x => x.IsOriginal).CustomType<bool?>().Nullable();
            Map(x => x.SerializedRepSchemeData).CustomType("StringClob").Nullable().Column("RepSchemeData");
            Map(x => x.SerializedEventStreamData).CustomType("StringClob").Nullable().Column("EventStreamData");
            Map(x => x.MaxAlgorithm).CustomType<int?>().Nullable();
            Map(x => x.ConcentricMax).CustomType<double?>().Nullable();
            Map(x => x.EccentricMax).CustomType<double?>().Nullable();
            Map(x => x.HideFromStats).CustomType<bool>().Not.Nullable();
            References(x => x.ComparisonSet).Nullable();
            // With Cascade.None, saving a set does not also save its User or RangeOfMotion2, so
            // those are expected to be persisted already.
            References(x => x.User).Cascade.None().Not.Nullable();
            References(x => x.RangeOfMotion2).Cascade.None().Nullable();
            // ReadOnly means NHibernate reads this column but leaves it out of inserts and
            // updates, so its value comes only from the database.
            Map(x => x.NeedsSyncing).CustomType<bool>().Not.Nullable().ReadOnly();
        }
    }
}
