/*
 * Maps RangeOfMotion for FluentNHibernate. Ids are drawn from the exerciseset_id sequence, the
 * same sequence name used for exercise sets. The User reference is required and not cascaded, and
 * the enum-typed properties are stored through custom types.
 */
using Galroza.Data.Domain;
using Galroza.Data.Domain.Legacy;
using FluentNHibernate.Mapping;

namespace Galroza.Data.SaneDataMap
{
  public class RangeOfMotionMap : ClassMap<RangeOfMotion>
  {
    public RangeOfMotionMap()
    {
      // An Id of 0 marks an entity that has not been saved yet, so NHibernate inserts it and takes
      // a fresh id from the sequence.
      Id(x => x.Id).GeneratedBy.Sequence("exerciseset_id").UnsavedValue("0");
      References(x => x.User).Cascade.None().Not.Nullable();
      Map(x => x.MachineType).CustomType<Model.MachineType>().Default("0");
      Map(x => x.HardwareRevision).CustomType<Model.HardwareRevision>();
      Map(x => x.Exercise).CustomType<ExerciseType>();
      Map(x => x.StartPosition);
      Map(x => x.EndPosition);
      Map(x => x.LastUpdate);
      Map(x => x.LastCloudUpdate);
      // RangeType is required and limited to 40 characters in the column definition.
      Map(x => x.RangeType).Length(40).Not.Nullable();

    }
  }
}
