/*
 * Collects every E-stop status event the DAO reports as needing sync, reading them inside a
 * transaction. It keys each event by a newly built User whose Id is 1, rather than by any real
 * owner.
 */
using System.Linq;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;

namespace Galroza.Services.DataSync.EstopStatusEvents
{
    public class AnyAndAllEventsFinder: IItemsToSyncFinder<EstopStatusEvent>
    {
        public ILookup<User, EstopStatusEvent> FindItemsToSync(IDaoFactory factory)
        {
            EstopStatusEventDao estopDao = factory.Get<EstopStatusEventDao>();
            var users = estopDao.RunInTransaction(() => estopDao.GetEventsThatNeedSyncing())
                 .ToLookup(evt => new User { Id = 1 },
                           evt => evt);

            return users;
        }
    }
}
