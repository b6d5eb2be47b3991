/*
 * Service named "locations" that builds per-location requests. Each factory method creates the
 * request bound to this service and sets its LocationId, and the two POST finders also set a list
 * of strings as the request body.
 */
using System.Collections.Generic;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.Revocation.CloudService;

namespace Galroza.Services.DataSync.Services.Locations
{
	public class LocationsService : BaseDataSyncService
	{
		public LocationsService(Initializer initializer) : base(initializer) { }

		public override string Name => "locations";
		
		/// <summary>
		/// The list is sent unchanged as the POST body.
		/// </summary>
		public FindMatchedPastDataUsersRequest FindMatchedPastDataUsers(int locationId, List<string> excludeTheseAlreadySyncedUsers)
		{
			return new FindMatchedPastDataUsersRequest(this)
			{
				LocationId = locationId,
				Body = excludeTheseAlreadySyncedUsers
			};
		}

		public FindAllowedUsersRequest FindAllowedUsers(int locationId, List<string> excludeTheseAlreadySyncedUsers)
		{
			return new FindAllowedUsersRequest(this)
			{
				LocationId = locationId,
				Body = excludeTheseAlreadySyncedUsers
			};
		}

		public GetLocationDataRequest GetLocationData(int locationId)
		{
			return new GetLocationDataRequest(this)
			{
				LocationId = locationId
			};
		}

		/// <summary>
		/// Configured only with the location id; no body is set.
		/// </summary>
		public GetDesyncedUsersRequest GetDesyncedUsers(int locationId)
		{
			return new GetDesyncedUsersRequest(this)
			{
				LocationId = locationId
			};
		}
	}
}
