/*
 * Describes a PUT to api/estop/v1.0/{machineId}/{cloudId} whose body is the E-stop event and whose
 * response wraps a single event. The constructor adds the cloudId path parameter to the base
 * parameters. The request is sent when the caller executes it.
 */
using Galroza.Data.Domain;
using Galroza.Services.DataSync.Services;
using Google.Apis.Util;

namespace Galroza.Services.DataSync.EstopStatusEvents.CloudService
{
    public sealed class PutEstopEventRequest : BaseDataSyncRequest<SingleItemCloudResponse<EstopStatusEvent>>
    {
        private const string CloudIdParamName = "cloudId";

        public override string RestPath { get; } = "api/estop/v1.0/{machineId}/{cloudId}";

        public override string HttpMethod { get; } = "PUT";

        public PutEstopEventRequest(BaseDataSyncService service) : base(service)
        {
            InitParameters();
        }

        protected override void InitParameters()
        {
            base.InitParameters();
            // Registered as required and path-typed so it fills {cloudId} in RestPath. The CloudId
            // attribute uses the same constant, so the registered parameter and the property
            // cannot end up with different names.
            RequestParameters.Add(CloudIdParamName, new Google.Apis.Discovery.Parameter { IsRequired = true, Name = CloudIdParamName, ParameterType = "path" });
        }

        [RequestParameter(CloudIdParamName, RequestParameterType.Path)]
        public string CloudId { get; set; }

        public EstopStatusEvent EstopEvent { get; set; }

        protected override object GetBody() => EstopEvent;
    }
}
