/*
 * A stored record of a routine a user started, holding its exercises, start time and protocol
 * lock. It converts into a display Routine that cannot be added to or reordered. It also finds the
 * first unfinished exercise and checks whether an exercise set belongs to it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Galroza.Util.Extensions;

namespace Galroza.Data.Domain
{
    public class StoredRoutine : PersistentObject<int>, INotifyPropertyChanged
    {
        private int _preferredRoutineId;
        private User _user;
        private DateTime _startTime;
        private ObservableCollection<RoutineExercise> _exercises;
        private int _latestExerciseIndex;
        private bool _protocolIsLocked;

        public virtual ObservableCollection<RoutineExercise> Exercises
        {
            get => _exercises;
            set => _exercises = value;
        }

        public virtual int LatestExerciseIndex
        {
            get => _latestExerciseIndex;
            set => _latestExerciseIndex = value;
        }

        public virtual int PreferredRoutineId
        {
            get => _preferredRoutineId;
            set => _preferredRoutineId = value;
        }

        public virtual User User
        {
            get => _user;
            set => _user = value;
        }

        public virtual DateTime StartTime
        {
            get => _startTime;
            set => _startTime = value;
        }

        public virtual bool ProtocolIsLocked
        {
            get => _protocolIsLocked;
            set => _protocolIsLocked = value;
        }

        public virtual Routine ToRoutine()
        {
            // The list is copied into a new collection, but the RoutineExercise objects inside it
            // are shared with this record.
            var routine = new Routine
            {
                StoredRoutineId = Id,
                Exercises = new ObservableCollection<RoutineExercise>(Exercises),
                CanAdd = false,
                CanMove = false,
                ProtocolIsLocked = ProtocolIsLocked
            };
            // An unknown preferred routine id falls back to the name N/A.
            if (Routine.RoutinesById.ContainsKey(PreferredRoutineId))
            {
                var preferred = Routine.RoutinesById[PreferredRoutineId];
                routine.Name = preferred.Name;
            }
            else
            {
                routine.Name = "N/A";
            }
            // The description opens with "See the summary for" once the routine is finished,
            // otherwise "Continue", followed by the relative start time.
            routine.Description = (routine.IsFinished ? "See the summary for" : "Continue") + " this routine started " + StartTime.ToRelativeString();
            return routine;
        }

        public virtual int FirstUnfinishedExercise
        {
            get
            {
                // Gives the Index of the first exercise whose IsDone is false, found through
                // SafeFirstNotMatching.
                return Exercises.SafeFirstNotMatching(e => e.IsDone, e => e.Index);
            }
        }

        public virtual event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Compares against the linked exercise set id, so passing 0 matches any exercise that is
        /// not yet done.
        /// </summary>
        public virtual bool HasExercise(int id) => Exercises.Any(e => e.ExerciseSetId == id);
    }
}
