/*
 * Copies users and their exercise sets, notes and pins from an open session on the old database
 * into the new database. ImportData opens a session on the new database and runs the whole copy in
 * one transaction. MigrateUsers walks the old users and saves a fresh copy of each. For each user
 * it then calls MigrateObjectsForUser once per related type, passing a filter for that user and a
 * clone function that points each copy at the new user. The four per-stage tasks are created once,
 * shared by all users, and added to the list only when first needed; every level marks its task
 * failed before rethrowing.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Util;
using Galroza.Util.Wpf;
using NHibernate;
using NHibernate.Linq;

namespace Galroza.Services
{
    public class ImportSqliteDataService
    {
        private readonly ISession _oldDatabaseSession;
        private readonly SessionWrapper _newDatabaseSessionWrapper;
        private readonly AsyncObservableCollection<TaskDescription> _tasks;
        private TaskDescription _userMigrationTask;
        private TaskDescription _setMigrationTask;
        private TaskDescription _pinMigrationTask;
        private TaskDescription _noteMigrationTask;

        public ImportSqliteDataService(ISession oldDatabaseSession, SessionWrapper newDatabaseSessionWrapper, AsyncObservableCollection<TaskDescription> tasks)
        {
            _oldDatabaseSession = oldDatabaseSession;
            _newDatabaseSessionWrapper = newDatabaseSessionWrapper;
            _tasks = tasks;
        }

        public void ImportData()
        {
            // Shown at once; the stage tasks below are only created here and appear later through
            // ShowTask.
            var mainMigrationTask = TaskDescription.CreateInProgressTask("Migrating data.  This may take a few minutes...");
            ShowTask(mainMigrationTask);
            _userMigrationTask = TaskDescription.CreateInProgressTask("Migrating users to new database...");
            _setMigrationTask = TaskDescription.CreateInProgressTask("Migrating exercise sets...");
            _pinMigrationTask = TaskDescription.CreateInProgressTask("Migrating pin numbers...");
            _noteMigrationTask = TaskDescription.CreateInProgressTask("Migrating notes...");
            _newDatabaseSessionWrapper.RunInSession(factory =>
            {
                var dao = factory.Get<UserDao>();

                try
                {
                    // Every user's data is written inside this one transaction, so an exception
                    // for any user leaves the transaction and is rethrown after the main task is
                    // marked failed.
                    dao.RunInTransaction(() =>
                    {
                        MigrateUsers(factory);
                        mainMigrationTask.MarkDone("Done");
                        return true;
                    });
                }
                catch
                {
                    mainMigrationTask.MarkFailed("Failed");
                    throw;
                }
            });
        }

        private void MigrateUsers(IDaoFactory factory)
        {
            try
            {
                // Deferred query: Count() runs one query for the total, and the foreach runs
                // another to read the rows.
                var oldUsers = _oldDatabaseSession.Query<User>();
                var newUserDao = factory.Get<UserDao>();
                var numUsers = oldUsers.Count();
                var numUsersProcessed = 0;
                foreach (var user in oldUsers)
                {
                    ShowTask(_userMigrationTask);
                    // Reads, for example, "Migrating user #1 of 3: " followed by the user's
                    // display name.
                    _userMigrationTask.Text = $"Migrating user #{numUsersProcessed + 1} of {numUsers}: {user.DisplayName}";
                    // The clone takes no identifier from the old row, so the user is saved as a
                    // new object in the new database.
                    var newUser = CloneUser(user);
                    newUserDao.SaveOrUpdate(newUser);

                    // The filters compare against the old user because they run in the old
                    // session; the new user goes only to the clone functions.
                    var localUser = user;
                    MigrateObjectsForUser<ExerciseSet, ExerciseSetDao, int>(factory.Get<ExerciseSetDao>(), user, newUser, s => s.User == localUser, CloneSet, "exercise sets", _setMigrationTask);
                    MigrateObjectsForUser<WorkoutNote, WorkoutNoteDao, int>(factory.Get<WorkoutNoteDao>(), user, newUser, n => n.User == localUser, CloneNote, "session notes", _noteMigrationTask);
                    MigrateObjectsForUser<PinAuth, PinAuthDao, int>(factory.Get<PinAuthDao>(), user, newUser, p => p.User == localUser, ClonePinAuth, "pins", _pinMigrationTask);

                    numUsersProcessed++;
                    _userMigrationTask.MarkInProgress($"{numUsersProcessed} of {numUsers}");
                }

                _userMigrationTask.MarkDone("Done");
            }
            catch
            {
                _userMigrationTask.MarkFailed("Failed");
                throw;
            }
        }

        private PinAuth ClonePinAuth(PinAuth pinToClone, User newDbUser)
        {
            return new PinAuth()
            {
                Pin = pinToClone.Pin,
                User = newDbUser
            };
        }

        private WorkoutNote CloneNote(WorkoutNote noteToClone, User newDbUser)
        {
            return new WorkoutNote()
            {
                User = newDbUser,
                Notes = noteToClone.Notes,
                NoteDate = noteToClone.NoteDate
            };
        }

        /// <summary>
        /// T is the persistent type with identifier type TId, and TDao is its DAO in the new
        /// database. The method queries the old rows of T that match whereClauseFunc, counts them,
        /// then clones each one onto newUser and saves it through dao. The filter is an Expression
        /// so the query provider can translate it into a query on the old session.
        /// </summary>
        private void MigrateObjectsForUser<T, TDao, TId>(TDao dao, User oldUser, User newUser, Expression<Func<T, bool>> whereClauseFunc, Func<T, User, T> cloneFunc, string objectName, TaskDescription task)
            where T : PersistentObject<TId>
            where TDao : AbstractNHibernateDao<T, TId>
        {
            try
            {
                var oldObjectsForUser = _oldDatabaseSession.Query<T>().Where(whereClauseFunc);
                var numOldObjectsForUser = oldObjectsForUser.Count();
                // A user with no rows of this type returns without showing or changing the task,
                // so the task keeps the text and state left by the last user that had rows.
                if (numOldObjectsForUser <= 0)
                {
                    return;
                }

                ShowTask(task);
                var numProcessed = 0;
                // The text is reset for each user, for example "Migrating exercise sets for " plus
                // the name, and progress then reads "2 of 5".
                task.Text = "Migrating " + objectName + " for " + oldUser.DisplayName;
                foreach (var obj in oldObjectsForUser)
                {
                    var cloned = cloneFunc.Invoke(obj, newUser);
                    dao.SaveOrUpdate(cloned);

                    numProcessed++;
                    task.MarkInProgress($"{numProcessed} of {numOldObjectsForUser}");
                }

                // Marked done after each user's batch; the next user that has rows moves it back
                // to in progress.
                task.MarkDone("Done");
            }
            catch
            {
                task.MarkFailed("Failed");
                throw;
            }
        }

        /// <summary>
        /// Copies the set's fields onto a new set built from set.Session and owned by newDbUser.
        /// Speed is not copied and is always set to -1.
        /// </summary>
        private ExerciseSet CloneSet(ExerciseSet set, User newDbUser)
        {
            var set2 = new ExerciseSet(set.Session)
            {
                Deleted = set.Deleted,
                DetailedData = set.DetailedData,
                Exercise = set.Exercise,
                ExerciseDate = set.ExerciseDate,
                User = newDbUser,
                ElapsedSeconds = set.ElapsedSeconds,
                Intensity = set.Intensity,
                LastUpdate = set.LastUpdate,
                MaxLoad = set.MaxLoad,
                Notes = set.Notes,
                Protocol = set.Protocol,
                ProtocolParameter = set.ProtocolParameter,
                Speed = -1
            };
            // A LastUpdate of zero ticks, which is DateTime.MinValue, falls back to the exercise
            // date.
            if (set2.LastUpdate.Ticks == 0)
            {
                set2.LastUpdate = set2.ExerciseDate;
            }

            return set2;
        }

        /// <summary>
        /// Copies only the listed profile fields. Sets, notes and pins are migrated separately
        /// against the saved copy.
        /// </summary>
        private static User CloneUser(User user)
        {
            var newDbUser = new User()
            {
                BirthDate = user.BirthDate,
                ClientId = user.ClientId,
                CreateDate = user.CreateDate,
                FirstName = user.FirstName,
                LastName = user.LastName,
                Gender = user.Gender,
                Height = user.Height,
                ModifyDate = user.ModifyDate,
                Waiver = user.Waiver
            };
            return newDbUser;
        }

        private void ShowTask(TaskDescription task)
        {
            // The stage tasks are reused for every user, so this check keeps each one from being
            // listed twice.
            if (!_tasks.Contains(task))
            {
                _tasks.Add(task);
            }
        }
    }
}
