/*
 * Maps WorkoutNote, taking ids from the workoutnote_id sequence, storing Notes as a StringClob for
 * long text, and requiring a User that is not cascaded.
 */
using Galroza.Data.Domain;
using FluentNHibernate.Mapping;

namespace Galroza.Data.SaneDataMap
{
  public class WorkoutNoteMap : ClassMap<WorkoutNote>
  {
    public WorkoutNoteMap()
    {
      Id(x => x.Id).GeneratedBy.Sequence("workoutnote_id").UnsavedValue("0");
      Map(x => x.NoteDate);
      Map(x => x.Notes).CustomType("StringClob");
      References(x => x.User).Cascade.None().Not.Nullable();
    }
  }
}
