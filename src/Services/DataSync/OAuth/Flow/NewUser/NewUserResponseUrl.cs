using Google.Apis.Auth.OAuth2.Responses;

namespace Galroza.Services.DataSync.OAuth.Flow.NewUser
{
    /// <summary>The redirect the cloud ends a sign-up or a past-data hookup with.</summary>
    public class NewUserResponseUrl
    {
        public NewUserResponseUrl(AuthorizationCodeResponseUrl response)
        {
            // AdditionalParameters may lack either key; TryGetValue then leaves the value null, so
            // both properties can be null rather than throwing.
            response.AdditionalParameters.TryGetValue("guid", out var guid);
            response.AdditionalParameters.TryGetValue("galrozaCode", out var galrozaCode);
            Guid = guid;
            GalrozaCode = galrozaCode;
        }

        public string Guid { get; }

        public string GalrozaCode { get; }
    }
}
