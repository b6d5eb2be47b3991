/*
 * Service named "pastdatasync" whose Sync method wraps any object as the body of a
 * SyncPastDataRequest.
 */
namespace Galroza.Services.DataSync.Services.PastData
{
	public class PastDataSynchronizationService : BaseDataSyncService
	{
		public PastDataSynchronizationService(Initializer initializer) : base(initializer) { }

		public override string Name => "pastdatasync";
		public SyncPastDataRequest Sync(object dataToSync)
		{
			return new SyncPastDataRequest(this) { Body = dataToSync };
		}
	}
}
