using System.Collections.Concurrent;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Model;
using Galroza.Services.DataSync.Services.Locations;

namespace Galroza.Services.DataSync.DataRetrieval
{
    /// <summary>
    /// Reads a location's details from the cloud (api/locations/{locationId}), once per location.  Without a cloud
    /// service (cloud support not set up) a location is known only by its id.
    /// </summary>
    public class LocationDataRetriever : IRetrieveLocationData
    {
        private readonly LocationsService _locationService;
        private readonly ConcurrentDictionary<int, LocationData> _retrieved = new ConcurrentDictionary<int, LocationData>();

        public LocationDataRetriever(LocationsService locationService)
        {
            _locationService = locationService;
        }

        public ValueTask<LocationData> RetrieveLocationDataForId(int locationId)
        {
            // Only results fetched from the cloud are cached.
            if (_retrieved.TryGetValue(locationId, out var locationData))
            {
                return new ValueTask<LocationData>(locationData);
            }

            if (_locationService == null)
            {
                // This id-only result is built fresh on each call and never cached.
                return new ValueTask<LocationData>(new LocationData { Id = locationId });
            }

            // Concurrent calls for the same uncached id each fetch, and the last one stored wins.
            return new ValueTask<LocationData>(Retrieve(locationId));
        }

        private async Task<LocationData> Retrieve(int locationId)
        {
            var locationData = await _locationService.GetLocationData(locationId).ExecuteAsync();
            // Stored only after a successful fetch, so a failed fetch is retried on the next call.
            _retrieved[locationId] = locationData;
            return locationData;
        }
    }
}
