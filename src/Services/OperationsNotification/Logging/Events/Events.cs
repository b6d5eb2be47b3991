/*
 * Persisted events of a logging category: a problem opening for a key, carrying the failing
 * status, and a problem closing, carrying the succeeding status. LoggingCategoryActor persists,
 * replays and forwards both.
 */
using Galroza.Services.OperationsNotification.Interfaces;

namespace Galroza.Services.OperationsNotification.Logging.Events
{
    public class ProblemBegan
    {
        public ProblemBegan(ICategoryKey key, IStatusDetails details)
        {
            Key = key;
            Details = details;
        }

        public ICategoryKey Key { get; }

        public IStatusDetails Details { get; }
    }

    public class ProblemResolved
    {
        public ProblemResolved(ICategoryKey key, IStatusDetails details)
        {
            Key = key;
            Details = details;
        }

        public ICategoryKey Key { get; }

        public IStatusDetails Details { get; }
    }
}
