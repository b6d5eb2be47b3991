/*
 * Cloud service registered under the name "estop". PutEstopEvent builds, but does not send, a PUT
 * request whose cloudId path value and body both come from the given event.
 */
using Galroza.Data.Domain;
using Galroza.Services.DataSync.Services;

namespace Galroza.Services.DataSync.EstopStatusEvents.CloudService
{
    public class EstopEventService : BaseDataSyncService
    {
        public override string Name { get; } = "estop";

        public EstopEventService(Initializer initializer) : base(initializer) { }

        public PutEstopEventRequest PutEstopEvent(EstopStatusEvent estopEvent)
        {
            var request = new PutEstopEventRequest(this)
            {
                CloudId = estopEvent.CloudId,
                EstopEvent = estopEvent
            };

            return request;
        }
    }
}
