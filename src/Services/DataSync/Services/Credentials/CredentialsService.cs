/*
 * Service named "credentials" that builds the two machine-scoped credential requests, each bound
 * to this service instance.
 */
namespace Galroza.Services.DataSync.Services.Credentials
{
	public class CredentialsService : BaseDataSyncService
	{
		public CredentialsService(Initializer initializer) : base(initializer) { }

		public override string Name => "credentials";

		public GetSyncOauthCredentialsRequest GetSyncOauthCredentials()
		{
			return new GetSyncOauthCredentialsRequest(this);
		}

		public GetMachineGalrozaCodeRequest GetMachineGalrozaCode()
		{
			return new GetMachineGalrozaCodeRequest(this);
		}
	}
}
