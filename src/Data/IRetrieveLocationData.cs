/*
 * Asynchronously returns LocationData for a location id, as a ValueTask.
 */
using System.Threading.Tasks;
using Galroza.Model;

namespace Galroza.Data
{
    public interface IRetrieveLocationData
    {
        ValueTask<LocationData> RetrieveLocationDataForId(int locationId);
    }
}
