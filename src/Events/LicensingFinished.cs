/*
 * Two Prism pub/sub event types, LicenseInitializationFinished and UpdateLicense, neither carrying
 * a payload.
 */
using Prism.Events;

namespace Galroza.Events
{
    public class LicenseInitializationFinished : PubSubEvent
    {
    }

    public class UpdateLicense : PubSubEvent
    {
    }
}
