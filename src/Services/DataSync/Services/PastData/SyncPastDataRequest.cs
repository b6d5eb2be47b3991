/*
 * POST request whose reply is read as a plain string, which the helper checks for "OK".
 */
namespace Galroza.Services.DataSync.Services.PastData
{
	public sealed class SyncPastDataRequest : BaseDataSyncRequest<string>
	{
		public SyncPastDataRequest(BaseDataSyncService service) : base(service)
		{
			InitParameters();
		}
		public override string RestPath => "api/pastdatasync/v1.1/{machineId}/sync";
		public override string HttpMethod => "POST";
	}
}
