/*
 * An Akka.NET persistent actor whose state is a map from category key to open problem, rebuilt at
 * start by replaying its events. The notifier gets the registration first, then a copy of the
 * restored map once replay ends, then one message per status change. Message types other than the
 * failure and success ones are ignored.
 */
using System.Collections.Generic;
using Akka.Actor;
using Akka.Persistence;
using Galroza.Services.OperationsNotification.Interfaces;
using Galroza.Services.OperationsNotification.Logging.Commands;
using Galroza.Services.OperationsNotification.Logging.Events;
using Galroza.Services.OperationsNotification.Slack;
using Galroza.Services.OperationsNotification.Slack.Commands;

namespace Galroza.Services.OperationsNotification.Logging
{
    /// <summary>
    /// Keeps the open problems of one ops-logging component: a failure opens a problem for its category key, a success
    /// closes it.  Openings and closings are persisted, and each is handed on to the Slack notifier.
    /// </summary>
    public class LoggingCategoryActor : ReceivePersistentActor
    {
        private readonly string _categoryName;
        private readonly IActorRef _notifier;
        private readonly Dictionary<ICategoryKey, SlackCategoryStatus> _openProblems = new Dictionary<ICategoryKey, SlackCategoryStatus>();

        public LoggingCategoryActor(string categoryName, IActorRef notifier)
        {
            _categoryName = categoryName;
            _notifier = notifier;
            // Because the id is built from the category name, a restarted actor with the same name
            // replays the same events.
            PersistenceId = "ops-category-" + categoryName;

            _notifier.Tell(new RegisterCategory(categoryName));

            Recover<ProblemBegan>(Apply);
            Recover<ProblemResolved>(Apply);
            // The notifier gets a copy, so later changes to the open problems do not alter what it
            // was sent.
            Recover<RecoveryCompleted>(_ => _notifier.Tell(new UseRestoredCategoryStatus(_categoryName,
                new Dictionary<ICategoryKey, SlackCategoryStatus>(_openProblems))));

            Command<UpdateStatus>(HandleUpdateStatus);
        }

        public override string PersistenceId { get; }

        private void HandleUpdateStatus(UpdateStatus update)
        {
            switch (update.Details.MessageType)
            {
                case MessageType.Failed:
                case MessageType.RunningProcessFailure:
                    // A repeated failure on an open problem updates its status in memory and
                    // notifies again but persists nothing. After a restart, the status shown is
                    // therefore that of the first failure.
                    if (_openProblems.TryGetValue(update.Key, out var openProblem))
                    {
                        openProblem.MostRecentStatus = update.Details;
                        Notify(new ProblemBegan(update.Key, update.Details));
                        return;
                    }

                    // State changes only in the persist callback, after the event has been stored,
                    // so memory does not run ahead of the journal.
                    Persist(new ProblemBegan(update.Key, update.Details), began =>
                    {
                        Apply(began);
                        Notify(began);
                    });
                    return;
                case MessageType.Complete:
                case MessageType.RunningProcessSuccess:
                    // A success for a key with no open problem is dropped, with nothing persisted
                    // and no notification.
                    if (_openProblems.ContainsKey(update.Key))
                    {
                        Persist(new ProblemResolved(update.Key, update.Details), resolved =>
                        {
                            Apply(resolved);
                            Notify(resolved);
                        });
                    }

                    return;
            }
        }

        private void Notify(object statusEvent) => _notifier.Tell(new NotifyCategoryStatus(_categoryName, statusEvent));

        private void Apply(ProblemBegan began)
        {
            // The stored status keeps the failure's text and time but is retyped as OpenProblem; a
            // later ProblemBegan for the same key replaces the entry.
            _openProblems[began.Key] = new SlackCategoryStatus(
                new StatusDetails(began.Details.Status, MessageType.OpenProblem, began.Details.Time));
        }

        private void Apply(ProblemResolved resolved) => _openProblems.Remove(resolved.Key);

        public static Props Props(string categoryName, IActorRef notifier) =>
            Akka.Actor.Props.Create(() => new LoggingCategoryActor(categoryName, notifier));
    }
}
