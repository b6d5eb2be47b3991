/*
 * Reads, in one transaction, up to 100 sets that the DAO reports as needing sync, and groups them
 * by their User. The uploader handles one user's sets per call.
 */
using System.Linq;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;

namespace Galroza.Services.DataSync.ExerciseSets
{
    /// <summary>
    /// Finds the next pass of sets to sync.
    /// </summary>
    public class AnyAndAllSetsFinder : IItemsToSyncFinder<ExerciseSet>
    {
        /// <summary>
        /// Limits how many sets are read in a single pass.
        /// </summary>
        private const int SetsPerPass = 100;

        public ILookup<User, ExerciseSet> FindItemsToSync(IDaoFactory factory)
        {
            var setDao = factory.Get<ExerciseSetDao>();
            return setDao.RunInTransaction(() => setDao.GetSetsThatNeedSyncing(SetsPerPass))
                .ToLookup(s => s.User, s => s);
        }
    }
}
