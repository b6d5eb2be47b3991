/*
 * GET request for a user's exercise sets at api/users/{userId}/sets/{machineId}/v2.3/download,
 * returning a sequence of cloud sets. The "after" date and the "afterCloudId" value go in the
 * query string, and userId fills the path. The constructor registers all three parameters on top
 * of the base ones.
 */
using System;
using System.Collections.Generic;
using Galroza.Services.DataSync.Services;
using Google.Apis.Util;

namespace Galroza.Services.DataSync.ExerciseSets.CloudService
{
    public sealed class DownloadSetsRequest : BaseDataSyncRequest<IEnumerable<CloudExerciseSet>>
    {
        public DownloadSetsRequest(BaseDataSyncService service) : base(service)
        {
            InitParameters();
        }

        [RequestParameter("after", RequestParameterType.Query)]
        public DateTime AfterThisDate { get; set; }

        [RequestParameter("afterCloudId", RequestParameterType.Query)]
        public string AfterThisCloudId { get; set; }

        [RequestParameter("userId", RequestParameterType.Path)]
        public string UserId { get; set; }

        protected override void InitParameters()
        {
            base.InitParameters();
            // "after" and userId are marked required, while afterCloudId is optional. Each name
            // matches the RequestParameter attribute on its property.
            RequestParameters.Add("after", new Google.Apis.Discovery.Parameter {IsRequired = true, Name = "after", ParameterType = "query"});
            RequestParameters.Add("afterCloudId", new Google.Apis.Discovery.Parameter {IsRequired = false, Name = "afterCloudId", ParameterType = "query"});
            RequestParameters.Add("userId", new Google.Apis.Discovery.Parameter { Name = "userId", ParameterType = "path", IsRequired = true });
        }

        public override string RestPath => "api/users/{userId}/sets/{machineId}/v2.3/download";

        public override string HttpMethod => "GET";
    }
}
