/*
 * Starts the ops-logging actor system at most once, either when the InitOpsNotification event
 * fires or when Initialize is called directly. Initialize reads the Slack settings and builds a
 * Slack client. It then builds a small service provider holding that client, the machine options
 * as identification, and a factory that gets location data from the Unity container. The actor
 * system is created with that provider for dependency injection, and a logger over it is handed to
 * OpsLogging. The actor system stays in a field, which makes every later call return early.
 */
using System.IO;
using Akka.Actor;
using Akka.DependencyInjection;
using Galroza.Config;
using Galroza.Data;
using Galroza.Infrastructure.Events;
using Galroza.Services.FilePaths;
using Galroza.Services.OperationsNotification.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Prism.Events;
using SlackAPI;
using Unity;

namespace Galroza.Services.OperationsNotification
{
    /// <summary>
    /// Starts ops logging (the actor system behind <see cref="OpsLogging"/>) when InitOpsNotification is published and the
    /// machine is set to notify ops.  The Slack token and API address come from slack.json beside the program.
    /// </summary>
    public class OpsNotificationInitializer
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly MachineOptions _options;
        private readonly IUnityContainer _container;
        private ActorSystem _actorSystem;

        public OpsNotificationInitializer(IEventAggregator eventAggregator, MachineOptions options, IUnityContainer container)
        {
            _eventAggregator = eventAggregator;
            _options = options;
            _container = container;
        }

        public void SubscribeToInitOpsNotification()
        {
            // The handler always reads settings from the application path and discards the boolean
            // result, so a missing or tokenless settings file just leaves ops logging unstarted.
            _eventAggregator.GetEvent<InitOpsNotification>().Subscribe(() => Initialize(Paths.ApplicationPath));
        }

        public bool Initialize(string settingsDirectory)
        {
            // Returns true only when already started, so a repeat call after success builds
            // nothing again; with NotifyOps off and nothing started it returns false.
            if (_actorSystem != null || !_options.NotifyOps)
            {
                return _actorSystem != null;
            }

            var settings = SlackSettings.Load(settingsDirectory);
            // Load returns null when slack.json is absent, so the null-conditional sends a missing
            // file and an empty or missing token to the same false result before any client is
            // built.
            if (string.IsNullOrEmpty(settings?.Token))
            {
                return false;
            }

            var slackClient = new SlackTaskClient(settings.Token);
            // Without a url entry the client keeps its own default API base address.
            if (!string.IsNullOrEmpty(settings.Url))
            {
                slackClient.APIBaseLocation = settings.Url;
            }

            // The location-data service is registered as a factory, so Unity resolves it when it
            // is first requested from the provider, not while the provider is built.
            var services = new ServiceCollection()
                .AddSingleton(slackClient)
                .AddSingleton<IMachineIdentification>(_options)
                .AddSingleton(_ => _container.Resolve<IRetrieveLocationData>())
                .BuildServiceProvider();

            // The field is set here, before the logger is handed over; from now on every call
            // takes the early return.
            _actorSystem = ActorSystem.Create("galroza-ops",
                BootstrapSetup.Create().And(DependencyResolverSetup.Create(services)));
            OpsLogging.UseLogger(new OpsLoggingImpl(_actorSystem));
            return true;
        }

        private class SlackSettings
        {
            [JsonProperty("token")]
            public string Token { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }

            public static SlackSettings Load(string directory)
            {
                var file = Path.Combine(directory, "slack.json");
                // Returns null for a missing file; a file that exists is parsed as it stands, so
                // malformed JSON throws out of Initialize.
                return File.Exists(file) ? JsonConvert.DeserializeObject<SlackSettings>(File.ReadAllText(file)) : null;
            }
        }
    }
}
