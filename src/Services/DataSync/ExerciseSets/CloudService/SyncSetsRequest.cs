using System.Collections.Generic;
using Galroza.Services.DataSync.Services;
using Google.Apis.Util;

namespace Galroza.Services.DataSync.ExerciseSets.CloudService
{
    public sealed class SyncSetsRequest : BaseDataSyncRequest<IEnumerable<CloudExerciseSet>>
    {
        public SyncSetsRequest(BaseDataSyncService service) : base(service)
        {
            InitParameters();
        }

        /// <summary>
        /// The ID of the user to sync exercise sets for. It's required as it's in the URL that's generated.
        /// </summary>
        [RequestParameter("userId", RequestParameterType.Path)]
        public string UserId { get; set; }

        protected override void InitParameters()
        {
            base.InitParameters();

            // Required path parameter that fills {userId} in RestPath. Body holds the whole list,
            // posted in one request.
            this.RequestParameters.Add("userId", new Google.Apis.Discovery.Parameter { Name = "userId", ParameterType = "path", IsRequired = true });
        }

        public override sealed string RestPath => @"api/users/{userId}/sets/{machineId}/v2.3/upload";

        public override sealed string HttpMethod => "POST";
    }
}
