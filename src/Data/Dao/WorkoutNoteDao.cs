/*
 * Finds a user's workout note for one calendar day. When none is stored, it returns a new, unsaved
 * note for that user and day.
 */
using System;
using System.Linq;
using Galroza.Data.Domain;
using Galroza.Util.Extensions;
using NHibernate;

namespace Galroza.Data.Dao
{
    public class WorkoutNoteDao : AbstractNHibernateDao<WorkoutNote, int>
    {
        public WorkoutNoteDao(ISession session) : base(session)
        {
        }

        public WorkoutNoteDao()
        {
        }

        public WorkoutNote GetNoteForUserAndDate(User user, DateTime date)
        {
            // Matches only when the stored NoteDate equals the given date with its time part
            // removed.
            var note = LinqQuery().FirstOrDefault(n => n.User == user && n.NoteDate == date.DateOnly());

            if (note == null)
            {
                note = new WorkoutNote
                       {
                           User = user,
                           NoteDate = date.DateOnly()
                       };
            }

            return note;
        }
    }
}
