using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;

namespace Galroza.Services.DataSync.OAuth
{
    /// <summary>
    /// The OAuth credential of a cloud user or of this machine: it puts the bearer token on each cloud request and
    /// refreshes the token through its flow when it runs out.
    /// </summary>
    public class GalrozaUserCredential : UserCredential
    {
        /// <summary>
        /// Behaves as UserCredential; userId is the key the flow stores and loads this token under.
        /// </summary>
        public GalrozaUserCredential(IAuthorizationCodeFlow flow, string userId, TokenResponse token)
            : base(flow, userId, token)
        {
        }
    }
}
