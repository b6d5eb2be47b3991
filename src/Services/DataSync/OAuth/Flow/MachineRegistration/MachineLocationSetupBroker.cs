/*
 * Authorizes this machine with the cloud along one of two paths, both using one flow built with
 * the machine guid. With a machine GALROZA code, the code is traded straight for a token. Without
 * one, the installed-app flow opens the authorization page, which carries the machine guid as a
 * query parameter, catches the redirect on a loopback receiver and trades the authorization code
 * it gets. Either way the result is a GalrozaUserCredential keyed by the machine guid.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Services.DataSync.Setup;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Util;
using Google.Apis.Util.Store;

namespace Galroza.Services.DataSync.OAuth.Flow.MachineRegistration
{
    /// <summary>
    /// Gets this machine's cloud credential.  A machine that has its GALROZA code trades it for a token; one that has
    /// not yet shows the cloud's location setup page (where an administrator places the machine at a location) and
    /// trades the authorization code it redirects with.
    /// </summary>
    public static class MachineLocationSetupBroker
    {
        public static async Task<GalrozaUserCredential> AuthorizeAsync(CloudConfig config, IEnumerable<string> scopes,
            string machineGuid, string machineGalrozaCode, CancellationToken taskCancellationToken,
            IDataStore dataStore = null, Action<string> openBrowser = null)
        {
            var flow = new MachineLocationSetupFlow(GalrozaCodeGrant.CreateFlowInitializer(config, scopes, dataStore), machineGuid);

            if (machineGalrozaCode != null)
            {
                return await GalrozaCodeGrant.AuthorizeAsync(flow, machineGuid, machineGalrozaCode, taskCancellationToken)
                    .ConfigureAwait(false);
            }

            // AuthorizationCodeInstalledApp first looks for a token stored under the machine guid
            // in the flow's data store and opens the page only when that token is not usable. If
            // openBrowser is null, the receiver's OpenBrowser returns false.
            var credential = await new AuthorizationCodeInstalledApp(flow, new BrowserCodeReceiver(openBrowser))
                .AuthorizeAsync(machineGuid, taskCancellationToken).ConfigureAwait(false);
            // The library's credential is wrapped again so callers get the GalrozaUserCredential
            // type, with the same flow and token.
            return new GalrozaUserCredential(flow, machineGuid, credential.Token);
        }

        private class MachineLocationSetupFlow : AuthorizationCodeFlow
        {
            private readonly string _machineGuid;

            public MachineLocationSetupFlow(Initializer initializer, string machineGuid) : base(initializer)
            {
                _machineGuid = machineGuid;
            }

            /// <summary>
            /// Replaces the standard request URL so that the machine guid goes out along with the
            /// client id, scope and redirect URI.
            /// </summary>
            public override AuthorizationCodeRequestUrl CreateAuthorizationCodeRequest(string redirectUri)
            {
                return new MachineLocationSetupUrl(new Uri(AuthorizationServerUrl))
                {
                    ClientId = ClientSecrets.ClientId,
                    Scope = string.Join(" ", Scopes),
                    RedirectUri = redirectUri,
                    MachineGuid = _machineGuid
                };
            }
        }

        private class MachineLocationSetupUrl : AuthorizationCodeRequestUrl
        {
            public MachineLocationSetupUrl(Uri authorizationServerUrl) : base(authorizationServerUrl)
            {
            }

            [RequestParameter("machineGuid", RequestParameterType.Query)]
            public string MachineGuid { get; set; }
        }
    }
}
