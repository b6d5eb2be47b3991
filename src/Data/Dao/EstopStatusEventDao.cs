/*
 * Lists events whose sync date was never set, oldest first, using the base DAO's LINQ query.
 */
using System.Collections.Generic;
using System.Linq;
using Galroza.Data.Domain;

namespace Galroza.Data.Dao
{
    public class EstopStatusEventDao : AbstractNHibernateDao<EstopStatusEvent, int>
    {
        
        public IReadOnlyList<EstopStatusEvent> GetEventsThatNeedSyncing()
        {
            // Id breaks ties between events created at the same time, so the order stays fixed.
            return LinqQuery().Where(rom => rom.DateSynced == default)
                              .OrderBy(rom => rom.DateCreated)
                              .ThenBy(rom => rom.Id)
                              .ToList();
        }
    }
}
