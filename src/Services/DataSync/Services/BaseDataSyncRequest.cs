using Google.Apis.Requests;
using Google.Apis.Util;

namespace Galroza.Services.DataSync.Services
{
    /// <summary>
    /// A base class for our cloud Data Sync service calls. It adds a single additional path parameter for the MachineId
    /// </summary>
    /// <typeparam name="TResponse">The class that the Body of the response should deserialize to.</typeparam>
    public abstract class BaseDataSyncRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        /// <summary>
        /// The machine id is copied from the service so every request fills the path parameter by
        /// default; it can still be changed per request.
        /// </summary>
        protected BaseDataSyncRequest(BaseDataSyncService service) : base(service)
        {
            MachineId = service.MachineId;
        }

        [RequestParameter("machineId", RequestParameterType.Path)]
        public string MachineId { get; set; }

        protected override void InitParameters()
        {
            base.InitParameters();
            // Registered as a required path parameter so the request builder puts the MachineId
            // value into the URL path.
            RequestParameters.Add("machineId",
                new Google.Apis.Discovery.Parameter { IsRequired = true, Name = "machineId", ParameterType = "path" });
        }

        /// <summary>
        /// Gets the method name.
        /// </summary>
        public override string MethodName => "";

        public object Body { private get; set; }

        /// <summary>
        /// Whatever was assigned to Body is sent as the request content.
        /// </summary>
        protected override object GetBody() => Body;
    }
}
