/*
 * GET request for one location's LocationData, keyed by the required locationId path parameter.
 */
using Galroza.Model;

namespace Galroza.Services.DataSync.Services.Locations
{
	public sealed class GetLocationDataRequest : BaseDataSyncRequest<LocationData>
	{
		public override string RestPath { get; } = "api/locations/{locationId}";
		public override string HttpMethod { get; } = "GET";

		public GetLocationDataRequest(BaseDataSyncService service) : base(service)
		{
			InitParameters();
		}

		[Google.Apis.Util.RequestParameter("locationId", Google.Apis.Util.RequestParameterType.Path)]
		public int LocationId { get; set; }

		protected override void InitParameters()
		{
			base.InitParameters();
			// Without this registration, the LocationId value would have no declared parameter to
			// fill {locationId}.
			RequestParameters.Add("locationId", new Google.Apis.Discovery.Parameter() { IsRequired = true, Name = "locationId", ParameterType = "path" });
		}
	}
}
