/*
 * Routes component status reports to actors. The constructor creates a single Slack notifier
 * actor. Each component name then gets its own LoggingCategoryActor, created the first time that
 * name is logged or registered and reused afterwards. Every category actor receives the shared
 * notifier reference.
 */
using System.Collections.Generic;
using Akka.Actor;
using Galroza.Services.OperationsNotification.Interfaces;
using Galroza.Services.OperationsNotification.Logging;
using Galroza.Services.OperationsNotification.Logging.Commands;
using Galroza.Services.OperationsNotification.Slack;

namespace Galroza.Services.OperationsNotification
{
    public class OpsLoggingImpl : IOpsLogger
    {
        private readonly ActorSystem _actorSystem;
        private readonly Dictionary<string, IActorRef> _actorsByComponent;
        private readonly IActorRef _slackNotifier;

        internal OpsLoggingImpl(ActorSystem actorSystem)
        {
            _actorSystem = actorSystem;
            // The fixed actor name must be unique among top-level actors in the system, so a
            // second instance on the same ActorSystem could not create its notifier.
            _slackNotifier = _actorSystem.ActorOf(SlackNotificationActor.Props(_actorSystem), "slack-notifier");

            _actorsByComponent = new Dictionary<string, IActorRef>();
        }

        public void LogStatusImpl(string component, ICategoryKey key, IStatusDetails details)
        {
            var actor = GetActor(component);
            actor.Tell(new UpdateStatus(key, details), ActorRefs.NoSender);
        }

        /// <summary>
        /// Registering creates the component's actor ahead of time without sending it a status.
        /// Repeat registrations reuse the cached actor.
        /// </summary>
        public void RegisterComponentImpl(string component) => GetActor(component);

        private IActorRef GetActor(string component)
        {
            if (!_actorsByComponent.TryGetValue(component, out var actor))
            {
                // The component name becomes part of the actor name, so it must be valid in an
                // Akka actor path.
                actor = _actorSystem.ActorOf(LoggingCategoryActor.Props(component, _slackNotifier),
                    "category-notifier-" + component);
                _actorsByComponent[component] = actor;
            }

            return actor;
        }
    }
}
