/*
 * Messages sent to the Slack notifier: registering a category, reporting that a problem began or
 * ended in it, loading a category's restored problems, and a checkpoint marker with no data. The
 * messages with data are set only in their constructors and carry the category name, which
 * SlackState uses as its key.
 */
using System.Collections.Generic;
using Galroza.Services.OperationsNotification.Interfaces;

namespace Galroza.Services.OperationsNotification.Slack.Commands
{
    public class RegisterCategory
    {
        public RegisterCategory(string categoryName)
        {
            CategoryName = categoryName;
        }

        public string CategoryName { get; }
    }

    public class NotifyCategoryStatus
    {
        public NotifyCategoryStatus(string categoryName, object statusEvent)
        {
            CategoryName = categoryName;
            StatusEvent = statusEvent;
        }

        public string CategoryName { get; }

        /// <summary>A <see cref="Logging.Events.ProblemBegan"/> or a <see cref="Logging.Events.ProblemResolved"/>.</summary>
        public object StatusEvent { get; }
    }

    public class UseRestoredCategoryStatus
    {
        /// <summary>
        /// SlackState.ImportRestoredCategoryStatus copies this dictionary, so later changes to the
        /// passed one do not reach the state; the import replaces whatever the category held
        /// before.
        /// </summary>
        public UseRestoredCategoryStatus(string categoryName, IReadOnlyDictionary<ICategoryKey, SlackCategoryStatus> problemCategories)
        {
            CategoryName = categoryName;
            ProblemCategories = problemCategories;
        }

        public string CategoryName { get; }

        public IReadOnlyDictionary<ICategoryKey, SlackCategoryStatus> ProblemCategories { get; }
    }

    public class HandleMessageCheckpoint
    {
    }
}
