/*
 * Describes a GET request to api/locations/{locationId}/desynced that returns a list of user
 * status entries. It follows the Google APIs client request model, and the LocationId property
 * fills the path placeholder.
 */
using System.Collections.Generic;
using Galroza.Services.DataSync.Services;
using Google.Apis.Util;

namespace Galroza.Services.DataSync.Revocation.CloudService
{
    public sealed class GetDesyncedUsersRequest : BaseDataSyncRequest<List<RevokedUserStatus>>
    {
        /// <summary>Gets the locationId parameter value.</summary>
        [RequestParameter("locationId", RequestParameterType.Path)]
        public int LocationId { get; set; }

        public GetDesyncedUsersRequest(BaseDataSyncService service) : base(service)
        {
            // InitParameters runs from the constructor and registers locationId as a required path
            // parameter after the base parameters, so the placeholder in RestPath can be filled.
            InitParameters();
        }

        /// <summary>Gets the REST path.</summary>
        public override string RestPath => "api/locations/{locationId}/desynced";

        /// <summary>Gets the HTTP method.</summary>
        public override string HttpMethod => "GET";

        /// <summary>Initializes Revocation request parameters.</summary>
        protected override void InitParameters()
        {
            base.InitParameters();
            RequestParameters.Add("locationId",
                new Google.Apis.Discovery.Parameter
                {
                    IsRequired = true,
                    Name = "locationId",
                    ParameterType = "path"
                });
        }
    }
}
