/*
 * Maps RangeOfMotion2 to its table with FluentNHibernate, with a sequence-generated id and a
 * required user reference that is not cascaded; all mapped columns are marked non-null except
 * Exercise.
 */
using Galroza.Data.Domain;
using FluentNHibernate.Mapping;

namespace Galroza.Data.SaneDataMap
{
    public class RangeOfMotion2Map : ClassMap<RangeOfMotion2>
    {
        public RangeOfMotion2Map()
        {
            Id(x => x.Id).GeneratedBy.Sequence("rangeofmotion2_id").UnsavedValue(0);
            References(x => x.User).Cascade.None().Not.Nullable();
            Map(x => x.CloudId).Not.Nullable();
            Map(x => x.MachineGuid).Not.Nullable();
            // No default is set here, unlike ExerciseSet; RangeOfMotion2DaoDataService treats 0 as
            // an unset location.
            Map(x => x.LocationId).CustomType("Int32").Not.Nullable();
            Map(x => x.Exercise).CustomType<ExerciseType>();
            Map(x => x.RangeType).Length(40).Not.Nullable();
            Map(x => x.StartPosition).Not.Nullable();
            Map(x => x.EndPosition).Not.Nullable();
            Map(x => x.Confirmed).CustomType<bool>().Not.Nullable();
            Map(x => x.DateCreated).Not.Nullable();
            Map(x => x.DateSynced).Not.Nullable();
        }
    }
}
