/*
 * Maps StoredRoutine for FluentNHibernate, with ids from the storedroutine_id sequence. The whole
 * exercise list is stored in one SerializedExercises column through the ExerciseList custom type.
 */
using Galroza.Data.CustomType;
using Galroza.Data.Domain;
using FluentNHibernate.Mapping;

namespace Galroza.Data.SaneDataMap
{
  public class StoredRoutineMap : ClassMap<StoredRoutine>
  {
    public StoredRoutineMap()
    {
      Id(x => x.Id).GeneratedBy.Sequence("storedroutine_id").UnsavedValue("0");
      Map(x => x.StartTime);
      Map(x => x.LatestExerciseIndex);
      Map(x => x.ProtocolIsLocked);
      // The column is declared NOT NULL with a default of -1, so a row gets -1 when no value is
      // written.
      Map(x => x.PreferredRoutineId).CustomType<int>().Default("-1").Not.Nullable();
      Map(x => x.Exercises).CustomType<ExerciseList>().Column("SerializedExercises").Not.Nullable();
      References(x => x.User).Cascade.None().Not.Nullable();
    }
  }
}
