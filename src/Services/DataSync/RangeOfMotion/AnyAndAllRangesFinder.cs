/*
 * Collects every range of motion the DAO reports as needing sync, reading them inside one DAO
 * transaction. It groups them by owning user so each user's ranges can be synced together.
 */
using System.Collections.Generic;
using System.Linq;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;

namespace Galroza.Services.DataSync.RangeOfMotion
{
    public class AnyAndAllRangesFinder : IItemsToSyncFinder<Galroza.Data.Domain.RangeOfMotion2>
    {
        public ILookup<User, Galroza.Data.Domain.RangeOfMotion2> FindItemsToSync(IDaoFactory factory)
        {
            var romDao = factory.Get<RangeOfMotion2Dao>();
            IReadOnlyList<Galroza.Data.Domain.RangeOfMotion2> ranges = romDao.RunInTransaction(() => romDao.GetRangesThatNeedSyncing());
            return ranges.ToLookup(s => s.User, s => s);
        }
    }
}
