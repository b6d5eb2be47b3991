/*
 * Describes the GET call that lists a user's range-of-motion records, optionally limited by their
 * online update time. The constructor registers the required path parameter userId and the
 * optional query parameter lastOnlineUpdate. The RequestParameter attributes bind UserCloudId and
 * LastOnlineUpdate to them. The reply is read as a CloudCollectionResponse of CloudRangeOfMotion.
 */
using System;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.Services;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Galroza.Services.DataSync.RangeOfMotion.CloudService
{
    public sealed class GetRangeOfMotionListRequest : BaseDataSyncRequest<CloudCollectionResponse<CloudRangeOfMotion>>
    {
        public GetRangeOfMotionListRequest(BaseDataSyncService service) : base(service)
        {
            InitParameters();
        }

        protected override void InitParameters()
        {
            base.InitParameters();

            RequestParameters.Add("userId", new Google.Apis.Discovery.Parameter
            {
                IsRequired = true,
                Name = "userId",
                ParameterType = "path"
            });

            RequestParameters.Add("lastOnlineUpdate", new Google.Apis.Discovery.Parameter
            {
                IsRequired = false,
                Name = "lastOnlineUpdate",
                ParameterType = "query"
            });
        }

        public override string HttpMethod { get; } = "GET";

        public override string RestPath => "api/users/v2.2/{userId}/rom2";

        [RequestParameter("userId", RequestParameterType.Path)]
        public string UserCloudId { get; set; }

        [RequestParameter("lastOnlineUpdate", RequestParameterType.Query)]
        public FilterableParameter<DateTime> LastOnlineUpdate { get; set; }

        /// <summary>
        /// Write-only shortcut that copies the user's CloudId into the path parameter. Assigning
        /// null throws.
        /// </summary>
        public User User
        {
            set { UserCloudId = value.CloudId; }
        }
    }
}
