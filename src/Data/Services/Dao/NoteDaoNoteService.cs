/*
 * Reads and saves workout notes for one fixed user; each call opens a session through
 * SessionWrapper, gets a WorkoutNoteDao from the session's factory and runs the work in a
 * transaction.
 */
using System;
using System.Threading.Tasks;
using Galroza.Data.Dao;
using Galroza.Data.Domain;

namespace Galroza.Data.Services.Dao
{
    /// <summary>
    /// Workout Note data service using Daos.
    /// </summary>
    public class NoteDaoNoteService : IWorkoutNoteService
    {
        private readonly SessionWrapper _wrapper;
        private readonly User _user;

        public NoteDaoNoteService(SessionWrapper wrapper, User user)
        {
            _wrapper = wrapper;
            _user = user;
        }

        /// <inheritdoc/>
        public WorkoutNote GetTodaysNote()
        {
            // Uses the local DateTime.Now; how the date is matched is left to the dao.
            return RunWrapped(dao => dao.GetNoteForUserAndDate(_user, DateTime.Now));
        }

        /// <inheritdoc/>
        public Task SaveNote(WorkoutNote note)
        {
            RunWrapped(dao => dao.SaveOrUpdate(note));
            // The save runs synchronously, so the task is already complete.
            return Task.FromResult(true);
        }
        private T RunWrapped<T>(Func<WorkoutNoteDao, T> callToRun)
        {
            return _wrapper.RunInSession(factory =>
            {
                var dao = factory.Get<WorkoutNoteDao>();
                return dao.RunInTransaction(() => callToRun(dao));
            });
        }


        /// <summary>
        /// The action is wrapped to return true because RunInTransaction is given a value-returning
        /// function in both overloads.
        /// </summary>
        private void RunWrapped(Action<WorkoutNoteDao> callToRun)
        {
            _wrapper.RunInSession(factory =>
            {
                var dao = factory.Get<WorkoutNoteDao>();
                dao.RunInTransaction(() =>
                {
                    callToRun(dao);
                    return true;
                });
            });
        }
    }
}
