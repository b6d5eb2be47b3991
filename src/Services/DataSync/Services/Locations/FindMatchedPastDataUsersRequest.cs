/*
 * POST request that returns a list of PastDataUserResponse for one location and machine, with a
 * list of strings supplied by LocationsService as the body.
 */
using System.Collections.Generic;

using Google;
using Google.Apis.Download;
using Google.Apis.Json;
using Google.Apis.Util;

using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Services.Locations
{
	public sealed class FindMatchedPastDataUsersRequest : BaseDataSyncRequest<List<PastDataUserResponse>>
	{
		public FindMatchedPastDataUsersRequest(BaseDataSyncService service) : base(service)
		{
			InitParameters();
		}

		[RequestParameter("locationId", RequestParameterType.Path)]
		public int LocationId { get; set; }

		protected override void InitParameters()
		{
			base.InitParameters();
			// Only locationId is added here; the {machineId} segment relies on whatever
			// base.InitParameters registers.
			RequestParameters.Add("locationId", new Google.Apis.Discovery.Parameter() { IsRequired = true, Name = "locationId", ParameterType = "path" });
		}

		public override string RestPath => "api/locations/{locationId}/matchedPastDataUsers/{machineId}/find";
		public override string HttpMethod => "POST";
	}

}
