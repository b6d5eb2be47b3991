/*
 * GET request under the service it is built with, returning a string and addressed by machine guid
 * and location id. Both values are required path parameters and fill the two segments of RestPath
 * in the order machineGuid, then locationId.
 */
using Galroza.Data;
using Galroza.Data.Domain;
using Galroza.Services.OperationsNotification.Interfaces;

using Google;
using Google.Apis.Download;
using Google.Apis.Util;

using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Services.UserData
{
	public sealed class DownloadExistingUsersRequest : BaseDataSyncRequest<string>
	{
		public DownloadExistingUsersRequest(BaseDataSyncService service) : base(service)
		{
			InitParameters();
		}

		[RequestParameter("locationId", RequestParameterType.Path)]
		public int LocationId { get; set; }

		[RequestParameter("machineGuid", RequestParameterType.Path)]
		public string MachineGuid { get; set; }

		protected override void InitParameters()
		{
			base.InitParameters();
			RequestParameters.Add("locationId", new Google.Apis.Discovery.Parameter() { IsRequired = true, Name = "locationId", ParameterType = "path" });
			// Both parameters must be registered here, after the base set, so the two properties
			// can fill {machineGuid} and {locationId}.
			RequestParameters.Add("machineGuid", new Google.Apis.Discovery.Parameter() { IsRequired = true, Name = "machineGuid", ParameterType = "path" });
		}

		public override string RestPath => "api/users/{machineGuid}/{locationId}/notify";
		public override string HttpMethod => "GET";
	}
}
