using System;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Util;

namespace Galroza.Services.DataSync.OAuth.Flow.NewUser
{
    /// <summary>The cloud's sign-up page for a new client at a location; it redirects with the new user's guid and GALROZA code.</summary>
    public class NewUserRequestUrl : AuthorizationCodeRequestUrl
    {
        /// <summary>
        /// "users/new" resolves relative to the authorization URI, so a base path of /oauth/ gives
        /// /oauth/users/new but /oauth gives /users/new.
        /// </summary>
        public NewUserRequestUrl(Uri authorizationUri) : base(new Uri(authorizationUri, "users/new"))
        {
        }

        [RequestParameter("locationId", RequestParameterType.Query)]
        public int LocationId { get; set; }
    }
}
