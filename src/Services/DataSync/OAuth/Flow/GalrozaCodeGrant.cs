/*
 * Builds the OAuth flow settings for the GALROZA cloud and trades a GALROZA code for a token.
 * CreateFlowInitializer points authorization at oauth/v2/auth under the configured authorization
 * URI and uses the configured token URI. AuthorizeAsync posts a GalrozaCodeTokenRequest through
 * such a flow and wraps the response in a GalrozaUserCredential keyed by the uuid.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Services.DataSync.Setup;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Util;
using Google.Apis.Util.Store;

namespace Galroza.Services.DataSync.OAuth.Flow
{
    /// <summary>
    /// The token grant that trades a GALROZA code (the long-lived code the cloud gives a user or a machine) for an
    /// access token: grant_type "galroza_code" with the owner's uuid and code, posted to the token_uri.
    /// </summary>
    public class GalrozaCodeTokenRequest : TokenRequest
    {
        public GalrozaCodeTokenRequest()
        {
            GrantType = "galroza_code";
        }

        [RequestParameter("uuid")]
        public string Uuid { get; set; }

        [RequestParameter("code")]
        public string Code { get; set; }
    }

    internal static class GalrozaCodeGrant
    {
        internal static AuthorizationCodeFlow.Initializer CreateFlowInitializer(CloudConfig config, IEnumerable<string> scopes, IDataStore dataStore = null)
        {
            // The relative path resolves against the base URI's last segment: a base ending in
            // .../cloud/ gives .../cloud/oauth/v2/auth, but .../cloud gives .../oauth/v2/auth.
            return new AuthorizationCodeFlow.Initializer(
                new Uri(new Uri(config.AuthorizationUri), "oauth/v2/auth").ToString(), config.TokenUri)
            {
                ClientSecrets = config.ClientSecrets,
                Scopes = scopes,
                DataStore = dataStore
            };
        }

        internal static async Task<GalrozaUserCredential> AuthorizeAsync(AuthorizationCodeFlow flow, string uuid, string galrozaCode, CancellationToken token)
        {
            var request = new GalrozaCodeTokenRequest
            {
                ClientId = flow.ClientSecrets.ClientId,
                ClientSecret = flow.ClientSecrets.ClientSecret,
                Scope = string.Join(" ", flow.Scopes),
                Uuid = uuid,
                Code = galrozaCode
            };
            // The uuid is the user key the flow fetches the token under, and under which a flow
            // with a data store keeps it.
            var tokenResponse = await flow.FetchTokenAsync(uuid, request, token).ConfigureAwait(false);
            return new GalrozaUserCredential(flow, uuid, tokenResponse);
        }
    }
}
