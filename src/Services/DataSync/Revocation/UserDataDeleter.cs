/*
 * Deletes every local record belonging to a user, found by cloud uuid, inside one DAO transaction.
 * Dependent rows go first: exercise set references are cleared, then sets, ranges, weights,
 * routines, PIN auth and notes are removed, and the user row goes last. Progress is published as
 * steps out of ten. Any exception is logged as Failed, raised through OnException and turned into
 * a false return.
 */
using System;
using System.Collections.Generic;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.Logging;
using Galroza.Services.DataSync.Status;
using Galroza.Services.OperationsNotification.Interfaces;
using Galroza.Util.Extensions;
using Galroza.Util.NotifyException;

namespace Galroza.Services.DataSync.Revocation
{
    public class UserDataDeleter : IExceptionHappened
    {
        public virtual bool DeleteUserData(IDaoFactory factory, string userUuid)
        {
            var phaseKey = new SyncCategoryKey(SyncDirection.Delete, SyncItemType.AllUserData, userUuid);
            ExerciseSetDao setDao = factory.Get<ExerciseSetDao>();
            try
            {
                setDao.RunInTransaction(() =>
                {
                    User user = factory.Get<UserDao>().GetByCloudId(userUuid);
                    // An unknown uuid is treated as already deleted: the method returns true
                    // without setting any status.
                    if (user == null)
                        return true;

                    CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(0, 10));

                    var parameters = new Dictionary<string, object> {{"user", user}};

                    // when exercise sets are deleted they leave garbage in the system - this query should get rid of that
                    setDao.HqlUpdate("UPDATE ExerciseSet SET ComparisonSet = null WHERE User = :user", parameters);
                    CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(1, 10));
                    // Once ComparisonSet and RangeOfMotion2 are cleared, no exercise set still
                    // refers to another set or to a range when the deletes below remove them.
                    setDao.HqlUpdate("UPDATE ExerciseSet SET RangeOfMotion2 = null WHERE User = :user", parameters);
                    CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(2, 10));
                    setDao.HqlUpdate("DELETE FROM ExerciseSet WHERE User = :user", parameters);
                    CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(3, 10));
                    setDao.HqlUpdate("DELETE FROM RangeOfMotion WHERE User = :user", parameters);
                    CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(4, 10));
                    setDao.HqlUpdate("DELETE FROM RangeOfMotion2 WHERE User = :user", parameters);
                    CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(5, 10));
                    // UserWeight rows are removed with raw SQL keyed by the user's numeric Id
                    // rather than with an HQL entity query.
                    setDao.SqlUpdate($"DELETE FROM \"UserWeight\" WHERE User_id = {user.Id}");
                    CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(6, 10));
                    setDao.HqlUpdate("DELETE FROM StoredRoutine WHERE User = :user", parameters);
                    CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(7, 10));
                    setDao.HqlUpdate("DELETE FROM PinAuth WHERE User = :user", parameters);
                    CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(8, 10));
                    setDao.HqlUpdate("DELETE FROM WorkoutNote WHERE User = :user", parameters);
                    CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(9, 10));
                    // The user row is deleted last, after all the tables above that hold the
                    // user's rows have been cleared.
                    setDao.HqlUpdate("DELETE FROM User WHERE Id = :id", new Dictionary<string, object>() { { "id", user.Id } });
                    CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Successful("Finished"));
                    return true;
                });
                // Reached only when the transaction returns without throwing; the lambda's own
                // result is not inspected.
                return true;
            }
            catch (Exception e)
            {
                // Errors do not propagate from here: they become a Failed status, an OnException
                // event and a false result, which UserDeletedProcessor checks.
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Failed(new Exception("Got an error when trying to delete data for user: " + userUuid, e)));
                OnException?.RaiseEvent(this, new NotifyExceptionEventArgs("Got an error when trying to delete all data for user: " + userUuid, e));
                return false;
            }
        }

        public event EventHandler<NotifyExceptionEventArgs> OnException;
    }
}
