/*
 * GET request for a machine's code string, with the machine id filled into the path from the
 * service.
 */
namespace Galroza.Services.DataSync.Services.Credentials
{
	public sealed class GetMachineGalrozaCodeRequest : BaseDataSyncRequest<string>
	{
		public GetMachineGalrozaCodeRequest(BaseDataSyncService service) : base(service)
		{
			InitParameters();
		}

		public override string RestPath => "api/credentials/{machineId}/galrozaCode";
		public override string HttpMethod => "GET";
	}
}
