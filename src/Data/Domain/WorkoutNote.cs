/*
 * A persisted, dated note for a user; its members are virtual so NHibernate can proxy the class.
 */
using System;
using System.ComponentModel;

namespace Galroza.Data.Domain
{
    public class WorkoutNote : PersistentObject<int>, INotifyPropertyChanged
    {
        /// <summary>
        /// The mapping requires this user and never cascades saves to it.
        /// </summary>
        private User _user;
        private DateTime _noteDate;
        private string _notes;

        public virtual User User
        {
            get => _user;
            set => _user = value;
        }

        public virtual DateTime NoteDate
        {
            get => _noteDate;
            set => _noteDate = value;
        }

        public virtual string Notes
        {
            get => _notes;
            set => _notes = value;
        }

        public virtual event PropertyChangedEventHandler PropertyChanged;
    }
}
