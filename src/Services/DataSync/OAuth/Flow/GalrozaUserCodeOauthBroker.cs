/*
 * Holds one authorization flow with the datasync scope and no data store, and trades each user's
 * cloud id and token code for a credential. It also builds sync-service initializers that send
 * their requests with that credential. The flow is made once in the constructor and shared by
 * every user, with the cloud id as each user's key.
 */
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Services.DataSync.Services;
using Galroza.Services.DataSync.Setup;
using Google.Apis.Auth.OAuth2.Flows;

namespace Galroza.Services.DataSync.OAuth.Flow
{
    /// <summary>
    /// Makes per-user cloud credentials from each user's token code, with the data sync OAuth client (syncOauth).
    /// </summary>
    public class GalrozaUserCodeOauthBroker
    {
        private readonly CloudConfig _config;
        private readonly AuthorizationCodeFlow _flow;

        public GalrozaUserCodeOauthBroker(CloudConfig config, MachineOptions options)
        {
            _config = config;
            Options = options;
            _flow = new AuthorizationCodeFlow(GalrozaCodeGrant.CreateFlowInitializer(config, new[] { "datasync" }));
        }

        public MachineOptions Options { get; }

        public Task<GalrozaUserCredential> GetCredentialForUser(string cloudId, string tokenCode)
        {
            return GalrozaCodeGrant.AuthorizeAsync(_flow, cloudId, tokenCode, CancellationToken.None);
        }

        public BaseDataSyncService.Initializer CreateSyncInitializer(GalrozaUserCredential credential)
        {
            // The application name carries the entry assembly's version; when there is no entry
            // assembly, the version part is left empty.
            return new BaseDataSyncService.Initializer(_config, Options.MachineGuid)
            {
                HttpClientInitializer = credential,
                ApplicationName = $"GALROZA Software Version {Assembly.GetEntryAssembly()?.GetName().Version}"
            };
        }
    }
}
