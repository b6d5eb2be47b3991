/*
 * Holds the OAuth client id, secret, auth URI and token URI as read from JSON.
 */
using Google.Apis.Auth.OAuth2;
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Setup
{
    public class CloudConfig
    {
        [JsonProperty("client_id")]
        public string ClientId { get; set; }
        [JsonProperty("client_secret")]
        public string ClientSecret { get; set; }
        [JsonProperty("auth_uri")]
        public string AuthorizationUri { get; set; }
        [JsonProperty("token_uri")]
        public string TokenUri { get; set; }

        /// <summary>
        /// A new ClientSecrets is built on every read, and JsonIgnore keeps it out of serialized
        /// output.
        /// </summary>
        [JsonIgnore]
        public ClientSecrets ClientSecrets => new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret };
    }
}
