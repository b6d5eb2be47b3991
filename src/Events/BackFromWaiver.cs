/*
 * Prism pub/sub event type with no payload; Waiver's back button publishes it.
 */
using Prism.Events;

namespace Galroza.Events
{
    public class BackFromWaiver : PubSubEvent
    {
    }
}
