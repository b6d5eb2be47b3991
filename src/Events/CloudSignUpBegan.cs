/*
 * Four Prism pub/sub event types: two carry no payload, ClientIdEntered carries a string, and the
 * internal ClientDetailsEntered carries a ClientDetails object.
 */
using Prism.Events;

namespace Galroza.Events
{
    public class CloudSignUpBegan : PubSubEvent
    {
    }

    public class CloudInitializationFinished : PubSubEvent
    {
    }

    public class ClientIdEntered : PubSubEvent<string>
    {
    }

    class ClientDetailsEntered : PubSubEvent<Internal.ClientDetails>
    {
    }
}
