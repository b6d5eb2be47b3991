/*
 * GET request returning a CloudConfig deserialized from the machine's sync OAuth credentials
 * endpoint.
 */
using Galroza.Services.DataSync.Setup;

namespace Galroza.Services.DataSync.Services.Credentials
{
	public sealed class GetSyncOauthCredentialsRequest : BaseDataSyncRequest<CloudConfig>
	{
		public GetSyncOauthCredentialsRequest(BaseDataSyncService service) : base(service)
		{
			InitParameters();
		}

		public override string RestPath => "api/credentials/{machineId}/syncOauth";
		public override string HttpMethod => "GET";
	}
}
