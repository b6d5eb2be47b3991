/*
 * Contract for running one sync pass over the items a finder picks.
 */
using System.Threading.Tasks;

namespace Galroza.Services.DataSync
{
    public interface IItemsSyncer<T>
    {
        Task<bool> PerformSyncPass(IItemsToSyncFinder<T> finder);
    }
}
