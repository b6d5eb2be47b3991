/*
 * Finds the ranges of motion that need sync for a single user, identified by cloud id. It resolves
 * the user and queries that user's ranges in one DAO transaction, then groups the result by user.
 */
using System.Collections.Generic;
using System.Linq;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;

namespace Galroza.Services.DataSync.RangeOfMotion
{
    public class RangesForUserFinder : IItemsToSyncFinder<Galroza.Data.Domain.RangeOfMotion2>
    {
        private readonly string _userCloudId;

        public RangesForUserFinder(string userCloudId)
        {
            this._userCloudId = userCloudId;
        }

        public ILookup<User, Galroza.Data.Domain.RangeOfMotion2> FindItemsToSync(IDaoFactory factory)
        {
            var romDao = factory.Get<RangeOfMotion2Dao>();
            IReadOnlyList<Galroza.Data.Domain.RangeOfMotion2> ranges = romDao.RunInTransaction(() =>
            {
                User user = factory.Get<UserDao>().GetByCloudId(_userCloudId);
                // An unknown cloud id gives an empty array, so the lookup is empty and a sync pass
                // using this finder ends at once with success.
                return user == null 
                    ? (IReadOnlyList<Galroza.Data.Domain.RangeOfMotion2>)new Galroza.Data.Domain.RangeOfMotion2[0] 
                    : romDao.GetRangesForUserThatNeedSyncing(user);
            });
            return ranges.ToLookup(s => s.User, s => s);
        }
    }
}
