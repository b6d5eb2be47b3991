/*
 * Finds the exercise sets of one cloud user that still need syncing, at most 100 per pass, and
 * groups them by user for a sync pass. A cloud id with no local user gives an empty lookup instead
 * of an error.
 */
using System.Linq;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;

namespace Galroza.Services.DataSync.ExerciseSets
{
    public class SetsForUserFinder : IItemsToSyncFinder<ExerciseSet>
    {
        private const int SetsPerPass = 100;
        private readonly string _userCloudId;

        public SetsForUserFinder(string userCloudId)
        {
            _userCloudId = userCloudId;
        }

        public ILookup<User, ExerciseSet> FindItemsToSync(IDaoFactory factory)
        {
            var setDao = factory.Get<ExerciseSetDao>();
            // The user lookup and the set query both run inside the one transaction started on the
            // set DAO.
            var sets = setDao.RunInTransaction(() =>
            {
                var user = factory.Get<UserDao>().GetByCloudId(_userCloudId);
                return user == null
                    ? new ExerciseSet[0]
                    : setDao.GetSetsForUserThatNeedSyncing(user, SetsPerPass);
            });
            return sets.ToLookup(s => s.User, s => s);
        }
    }
}
