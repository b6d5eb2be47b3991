using System.Linq;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;

namespace Galroza.Services.DataSync.ExerciseSets
{
    public class AnyAndAllSetsFinder : IItemsToSyncFinder<ExerciseSet>
    {
        private const int SetsPerPass = 100;

        public ILookup<User, ExerciseSet> FindItemsToSync(IDaoFactory factory)
        {
            var setDao = factory.Get<ExerciseSetDao>();
            // Only the sets of clients linked to the cloud: a local-only client's data goes up through the past-data hookup.
            return setDao.RunInTransaction(() =>
                {
                    var sets = setDao.LinqQuery().Where(s => s.NeedsSyncing && s.User.CloudId != null)
                        .OrderBy(s => s.User).ThenBy(s => s.ComparisonSet).ThenBy(s => s.Id)
                        .Take(SetsPerPass).ToArray();
                    setDao.EnsureMaxes(sets);
                    return sets;
                })
                .ToLookup(s => s.User, s => s);
        }
    }
}
