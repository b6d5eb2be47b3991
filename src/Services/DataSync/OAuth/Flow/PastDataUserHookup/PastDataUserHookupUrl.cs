using System;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Util;

namespace Galroza.Services.DataSync.OAuth.Flow.PastDataUserHookup
{
    /// <summary>The cloud's page that hooks a local (past data) user up to a cloud user.</summary>
    public class PastDataUserHookupUrl : AuthorizationCodeRequestUrl
    {
        /// <summary>
        /// Same relative resolution as the sign-up page: the base path needs a trailing slash or
        /// its last segment is replaced by "users/hookup".
        /// </summary>
        public PastDataUserHookupUrl(Uri authorizationUri) : base(new Uri(authorizationUri, "users/hookup"))
        {
        }

        /// <summary>
        /// Location, machine guid and local id together name the local user the page links to a
        /// cloud user.
        /// </summary>
        [RequestParameter("locationId", RequestParameterType.Query)]
        public int LocationId { get; set; }

        [RequestParameter("machineGuid", RequestParameterType.Query)]
        public string MachineGuid { get; set; }

        [RequestParameter("localId", RequestParameterType.Query)]
        public int LocalId { get; set; }
    }
}
