/*
 * Contract for picking the items that need syncing, keyed by their owning user.
 */
using System.Linq;
using Galroza.Data;
using Galroza.Data.Domain;

namespace Galroza.Services.DataSync
{
    public interface IItemsToSyncFinder<T>
    {
        ILookup<User, T> FindItemsToSync(IDaoFactory factory);
    }
}
