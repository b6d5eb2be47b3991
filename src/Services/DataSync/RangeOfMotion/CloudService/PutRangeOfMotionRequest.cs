/*
 * Describes the PUT that sends one range-of-motion record to users/{userId}/rom2/{cloudId}. Both
 * path parameters are registered as required. The JSON body comes from the assigned RangeOfMotion
 * through ToRequestBody, so that property must be set before the request runs. The reply is read
 * as a SingleItemCloudResponse of CloudRangeOfMotion.
 */
using Galroza.Data.Domain;
using Galroza.Services.DataSync.Services;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Galroza.Services.DataSync.RangeOfMotion.CloudService
{
    public sealed class PutRangeOfMotionRequest : BaseDataSyncRequest<SingleItemCloudResponse<CloudRangeOfMotion>>
    {
        private RangeOfMotion2 _rangeOfMotion;

        public PutRangeOfMotionRequest(BaseDataSyncService service) : base(service)
        {
            InitParameters();
        }

        private const string UserIdParamName = "userId";
        private const string CloudIdParamName = "cloudId";

        protected override void InitParameters()
        {
            base.InitParameters();

            RequestParameters.Add(UserIdParamName, new Google.Apis.Discovery.Parameter
            {
                IsRequired = true,
                Name = UserIdParamName,
                ParameterType = "path"
            });

            RequestParameters.Add(CloudIdParamName, new Google.Apis.Discovery.Parameter
            {
                IsRequired = true,
                Name = CloudIdParamName,
                ParameterType = "path"
            });
        }

        public RangeOfMotion2 RangeOfMotion
        {
            // The getter is private, so only GetBody reads the record back.
            private get { return _rangeOfMotion; }
            // Setting the record also fills UserCloudId from its user, and a null record or user
            // throws here.
            set { _rangeOfMotion = value; UserCloudId = value.User.CloudId; }
        }

        public override string HttpMethod { get; } = "PUT";

        public override string RestPath => "api/users/v2.2/{userId}/rom2/{cloudId}";

        [RequestParameter("userId", RequestParameterType.Path)]
        public string UserCloudId { get; set; }

        [RequestParameter("cloudId", RequestParameterType.Path)]
        public string CloudId { get; set; }

        protected override object GetBody()
        {
            return RangeOfMotion.ToRequestBody();
        }
    }
}
