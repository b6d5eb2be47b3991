/*
 * Command asking a logging category to record a new status for a key; LoggingCategoryActor opens
 * or closes problems from it.
 */
using Galroza.Services.OperationsNotification.Interfaces;

namespace Galroza.Services.OperationsNotification.Logging.Commands
{
    public class UpdateStatus
    {
        public UpdateStatus(ICategoryKey key, IStatusDetails details)
        {
            Key = key;
            Details = details;
        }

        public ICategoryKey Key { get; }

        public IStatusDetails Details { get; }
    }
}
