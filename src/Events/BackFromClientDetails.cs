/*
 * Prism pub/sub event type with no payload, published through the event aggregator.
 */
using Prism.Events;

namespace Galroza.Events
{
    public class BackFromClientDetails : PubSubEvent
    {
    }
}
