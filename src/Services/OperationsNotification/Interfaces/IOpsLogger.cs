/*
 * Back end that OpsLogging passes component registrations and status updates on to.
 */
namespace Galroza.Services.OperationsNotification.Interfaces
{
    public interface IOpsLogger
    {
        void LogStatusImpl(string component, ICategoryKey key, IStatusDetails details);

        void RegisterComponentImpl(string component);
    }
}
