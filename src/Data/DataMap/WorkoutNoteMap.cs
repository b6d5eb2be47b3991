/*
 * Maps workout notes with a native id, and ties each note to a required user.
 */
using Galroza.Data.Domain;
using FluentNHibernate.Mapping;

namespace Galroza.Data.DataMap
{
    /// <summary>
    /// FluentNH mapping for <see cref="WorkoutNote"/>
    /// </summary>
    public class WorkoutNoteMap : ClassMap<WorkoutNote>
    {
        public WorkoutNoteMap()
        {
            // An Id of 0 marks a note as unsaved, so NHibernate inserts it rather than updating
            // it.
            Id(x => x.Id).GeneratedBy.Native().UnsavedValue(0);
            Map(x => x.NoteDate).Column("Date");
            Map(x => x.Notes).CustomType("String");

            References(x => x.User)
                .Column("User")
                .Cascade.None()
                .Not.Nullable();
        }
    }
}
