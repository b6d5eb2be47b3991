/*
 * Sets up cloud data sync for this machine by registering services, OAuth brokers and
 * message-queue processors in a Unity container, in an order where each step relies on earlier
 * registrations. Initialize runs phase one (machine registration and building the message queue),
 * then phase two (machine-level OAuth, then fetching the machine code and authorizing again). It
 * then runs a startup sync, starts the queue, waits for a location id, syncs again and publishes
 * CloudSupportInitialized. Boolean flags skip steps that have already completed. Exceptions from
 * helpers and processors are passed on through this class's OnException event.
 */
using Galroza.Config;
using Galroza.Data;
using Galroza.Services.DataSync.DataRetrieval;
using Galroza.Services.DataSync.EstopStatusEvents;
using Galroza.Services.DataSync.EstopStatusEvents.CloudService;
using Galroza.Services.DataSync.ExerciseSets;
using Galroza.Services.DataSync.OAuth;
using Galroza.Services.DataSync.OAuth.Flow;
using Galroza.Services.DataSync.OAuth.Flow.MachineRegistration;
using Galroza.Services.DataSync.Queue;
using Galroza.Services.DataSync.Queue.MessageProcessor;
using Galroza.Services.DataSync.RangeOfMotion;
using Galroza.Services.DataSync.RangeOfMotion.Notification;
using Galroza.Services.DataSync.Revocation;
using Galroza.Services.DataSync.Revocation.Notification;
using Galroza.Services.DataSync.Services;
using Galroza.Services.DataSync.Services.Credentials;
using Galroza.Services.DataSync.Services.Locations;
using Galroza.Services.DataSync.Services.Machine;
using Galroza.Services.DataSync.Services.PastData;
using Unity;
using Unity.Lifetime;
using Prism.Events;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Galroza.Infrastructure.Events;
using Galroza.Services.DataSync.Downloader;
using Galroza.Services.DataSync.Services.UserData;
using Galroza.Util.Extensions;
using Galroza.Util.NotifyException;
using Galroza.Data.Domain;
using Google.Apis.Auth.OAuth2.Responses;
using SessionWrapper = Galroza.Data.SessionWrapper;
using Galroza.Services.FilePaths;

namespace Galroza.Services.DataSync.Setup
{
    public class GalrozaCloudSupport  : IExceptionHappened
    {
        public Action<string> OpenBrowserAction { get; private set; }

        public event EventHandler<NotifyExceptionEventArgs> OnException;
        /// <summary>
        /// Each exception type has its own options instance, so token failures and HTTP failures in
        /// the retry loop of RegisterMachineLevelServices are passed to RaiseConditionally
        /// independently.
        /// </summary>
        private readonly ConditionallyNotifyOptions _treMachineServiceRegistrationOptions = new ConditionallyNotifyOptions(5);
        private readonly ConditionallyNotifyOptions _hreMachineServiceRegistrationOptions = new ConditionallyNotifyOptions(5);

        private IUnityContainer Container { get; }
        private MachineOptions MachineOptions { get; }
        private IEventAggregator EventAggregator { get; }

        private bool IsPhaseOneInitialized { get; set; }
        private bool IsPhaseTwoInitialized { get; set; }
        /// <summary>
        /// Set only after every user-level processor and syncer is registered, so
        /// SetupUserMessageProcessors does its registrations once.
        /// </summary>
        private bool _userMessageProcessorsSetUp;
        /// <summary>
        /// Set after the first startup sync, so the second AttemptStartupSync call in Initialize
        /// does nothing if the first one ran.
        /// </summary>
        private bool _hasDoneStartupSync;

        public GalrozaCloudSupport(IUnityContainer container, MachineOptions machineOptions, IEventAggregator eventAggregator)
        {
            this.Container = container;
            this.MachineOptions = machineOptions;
            this.EventAggregator = eventAggregator;
        }

        internal bool IsCloudSupportInitialized { get; private set; }

        public static bool IsCloudSupportEnabled => true;

        public bool IsCloudSupportReady()
        {
            // Resolves the MachineRegistrationService instance that InitializeMachineConfig
            // registers.
            return IsMachineRegistered() && MachineOptions.AreAllCloudParamsSet();
        }

        public void RegisterOpenAndCloseBrowserActions(Action<string> openBrowserAction)
        {
            OpenBrowserAction = openBrowserAction;
        }

        public void InitializeMachineConfig(string configDirectory)
        {
            var cloudConfig = ReadMachineCloudConfig(configDirectory);
            // Registered under the name "machine"; EnsurePhaseTwoInitialized resolves it by that
            // name, so this method must run before Initialize.
            this.Container.RegisterInstance("machine", cloudConfig);
            this.Container.RegisterInstance(new MachineRegistrationService(MachineOptions, GetGalrozaVersion(), configDirectory, Paths.WritablePath));
        }

        public async Task Initialize()
        {
            // If WaitForLocationId times out, this flag stays false and a later call runs
            // Initialize again; the phase flags skip phases that already finished.
            if (IsCloudSupportInitialized) { return; }

            await SetupMessageQueue();
            await EnsurePhaseTwoInitialized();
            // Does nothing unless a location id is already known; otherwise the startup sync
            // happens at the second call, after the wait.
            await AttemptStartupSync();
            // The queue is started before the wait, so processors such as LocationSetProcessor,
            // which is given MachineOptions, can run while HasLocationId is being polled.
            StartMessageQueue();

            if (!await WaitForLocationId())
            {
                return;
            }

            await AttemptStartupSync();

            IsCloudSupportInitialized = true;
            EventAggregator.GetEvent<CloudSupportInitialized>().Publish();

            // Runs after the event is published, so listeners are notified without waiting for the
            // full sync.
            await SyncPastAndPresentData();
        }

        private async Task AttemptStartupSync()
        {
            if (!MachineOptions.HasLocationId())
            {
                return;
            }

            if (!_hasDoneStartupSync) {
                await SetupUserMessageProcessors();
                // The bool result is ignored; the flag is set whenever the call returns without
                // throwing.
                await DoAttemptStartupSync();
                _hasDoneStartupSync = true;
            }
        }

        protected virtual Task<bool> DoAttemptStartupSync()
        {
            var applicationStartupSyncer = Container.Resolve<ApplicationStartupSyncer>();
            RegisterExceptionListener(applicationStartupSyncer);
            return applicationStartupSyncer.SyncEverything();
        }

        public virtual void StartMessageQueue()
        {
            Container.Resolve<IMessageQueue>().Start();
        }

        private async Task<bool> WaitForLocationId()
        {
            var syncUpdateProcessor = this.RegisterNotifyingMessageProcessor<SyncClientCredentialsProcessor>();
            // Each credentials update replaces the "datasync" config and rebuilds the user code
            // broker and the services that depend on it.
            syncUpdateProcessor.SyncCredentialsUpdated += (_, e) =>
            {
                Container.RegisterInstance("datasync", e.Config);
                RegisterGalrozaCodeBrokerWithContainer();
            };

            if (MachineOptions.HasLocationId()) { return true; }

            // Checks up to 20 times with 30-second delays between them. For example, if the id
            // arrives after 45 seconds, the checks at 0 and 30 seconds fail and the check at 60
            // seconds breaks out. After 20 failed waits, the final check decides the result.
            var waits = 0;
            //20 * 30 seconds == 10 minutes
            while (waits < 20)
            {
                if (MachineOptions.HasLocationId()) { break; }
                waits++;
                await Task.Delay(TimeSpan.FromSeconds(30));
            }

            return MachineOptions.HasLocationId();
        }

        private async Task SetupUserMessageProcessors()
        {
            if (!_userMessageProcessorsSetUp)
            {
                // "datasync" must be registered before RegisterGalrozaCodeBrokerWithContainer,
                // which resolves that CloudConfig.
                var newConfig = await Container.Resolve<DataSyncCredentialsLoader>().LoadCredentials();
                Container.RegisterInstance("datasync", newConfig);
                RegisterGalrozaCodeBrokerWithContainer();

                
                this.RegisterNotifyingMessageProcessor<ExerciseSets.Notification.SetsUpdatedForUserProcessor>();
                // Built from the "machine" initializer registered by RegisterMachineLevelServices,
                // so phase two must have run first, which Initialize ensures.
                Container.RegisterInstance(new PastDataSynchronizationService(Container.Resolve<BaseDataSyncService.Initializer>("machine")));
                var pastDataSynchronizationHelper = Container.Resolve<PastDataSynchronizationHelper>();
                RegisterExceptionListener(pastDataSynchronizationHelper);
                Container.RegisterInstance(pastDataSynchronizationHelper);
                var setSyncHelper = Container.Resolve<ExerciseSets.Syncer>();
                // Registered under the interface type, so SyncPastAndPresentData can resolve it as
                // IItemsSyncer<ExerciseSet>.
                Container.RegisterInstance<IItemsSyncer<ExerciseSet>>(setSyncHelper);
                var romSyncer = Container.Resolve<RangeOfMotion.Syncer>();
                Container.RegisterInstance<IItemsSyncer<RangeOfMotion2>>(romSyncer);
                // Registers a new EstopEventService from the current "machine" initializer before
                // the estop Syncer is resolved.
                Container.RegisterInstance(new EstopEventService(Container.Resolve<BaseDataSyncService.Initializer>("machine")));
                var estopSyncer = Container.Resolve<EstopStatusEvents.Syncer>();
                Container.RegisterInstance<IItemsSyncer<EstopStatusEvent>>(estopSyncer);
                
                Container.RegisterInstance(Container.Resolve<UserConsentRevoker>());
                RegisterExceptionListener(setSyncHelper);
                RegisterExceptionListener(romSyncer);
                RegisterExceptionListener(estopSyncer);
                RegisterNotifyingMessageProcessor<UserRevokedConsentProcessor>();
                RegisterNotifyingMessageProcessor<UserDeletedProcessor>();
                _userMessageProcessorsSetUp = true;
            }
        }

        private void RegisterExceptionListener(IExceptionHappened exceptionNotifier)
        {
            // Passes every helper exception on through this class's OnException with the same
            // subject.
            exceptionNotifier.OnException += (sender, args) =>
            {
                EmailDeveloperFromException(args.Subject, args.Exception);
            };
        }

        public async Task SetupMessageQueue()
        {
            if (!IsPhaseOneInitialized)
            {
                // The queue config returned by machine registration is used to build the queue, so
                // registration must finish before any processor is added.
                InitializeMessageQueue(await EnsureMachineIsRegistered());
                IsPhaseOneInitialized = true;
            }
        }

        public async Task EnsurePhaseTwoInitialized()
        {
            if (!IsPhaseTwoInitialized)
            {
                var cloudConfig = Container.Resolve<CloudConfig>("machine");

                await RegisterMachineLevelServices(cloudConfig);

                // Runs only when no machine code is stored. If a code is fetched, the
                // machine-level services are authorized and registered a second time with it.
                await EnsureGalrozaCodeAndReRegisterServices(cloudConfig);

                // Published even if fetching the code failed, because a null response only returns
                // early from the method above.
                EventAggregator.GetEvent<AllCloudServicesRegistered>().Publish();
                IsPhaseTwoInitialized = true;
            }
        }

        private async Task EnsureGalrozaCodeAndReRegisterServices(CloudConfig cloudConfig)
        {
            if (MachineOptions.MachineGalrozaCode == null)
            {
                string response = null;
                try
                {
                    response = await Container.Resolve<CredentialsService>().GetMachineGalrozaCode()
                        .ExecuteAsync();
                }
                catch (Exception e)
                {
                    EmailDeveloperFromException("Retrieving GALROZA Code for Machine Error", new Exception("Got an error when trying to retrieve the GALROZA code for the machine", e));
                }

                // A null response, from a caught exception or from the service itself, leaves
                // MachineGalrozaCode null, so phase two completes without a code.
                if (response == null) { return; }

                // A quoted response loses its first and last characters; for example "\"ABC\""
                // (length 5) becomes Substring(1, 3) = "ABC".
                var newGalrozaCode = response.StartsWith("\"")
                    ? response.Substring(1, response.Length - 2)
                    : response;
                MachineOptions.MachineGalrozaCode = newGalrozaCode;
                await RegisterMachineLevelServices(cloudConfig);
            }
        }

        private async Task RegisterMachineLevelServices(CloudConfig cloudConfig)
        {
            GalrozaUserCredential credential;
            // Retries every 30 seconds until authorization succeeds. Only TokenResponseException
            // and HttpRequestException are caught; any other exception leaves the loop and
            // propagates to the caller.
            while (true)
            {
                try
                {
                    credential = await MachineLocationSetupBroker.AuthorizeAsync(
                        cloudConfig,
                        new[] { "locationsync" },
                        MachineOptions.MachineGuid,
                        MachineOptions.MachineGalrozaCode,
                        default(System.Threading.CancellationToken), null, OpenBrowserAction).ConfigureAwait(true);
                    break;
                }
                catch (TokenResponseException tre)
                {
                    OnException.RaiseConditionally(this,
                        () => new NotifyExceptionEventArgs(
                            "Error when registering machine-level Cloud Services (TokenResponseException)", tre),
                        _treMachineServiceRegistrationOptions);
                }
                catch (HttpRequestException hre)
                {
                    OnException.RaiseConditionally(this,
                        () => new NotifyExceptionEventArgs(
                            "Error when registering machine-level Cloud Services (HttpRequestException)", hre),
                        _hreMachineServiceRegistrationOptions);
                }

                await Task.Delay(TimeSpan.FromSeconds(30));
            }

            // Clears the old cached values so the services below are rebuilt with the new
            // credential rather than the previous one.
            RemoveRegisteredInstance(typeof(BaseDataSyncService.Initializer), "machine");
            RemoveRegisteredInstance(typeof(UserDataService));
            RemoveRegisteredInstance(typeof(CredentialsService));
            RemoveRegisteredInstance(typeof(EstopEventService));

            // All machine-level services below are built from this named initializer, which
            // carries the OAuth credential as its HTTP client initializer.
            Container.RegisterInstance("machine",
                new BaseDataSyncService.Initializer(cloudConfig, MachineOptions.MachineGuid)
                {
                    HttpClientInitializer = credential,
                    ApplicationName = $"GALROZA Software Version {GetGalrozaVersion()}"
                });
            Container.RegisterInstance(new CredentialsService(Container.Resolve<BaseDataSyncService.Initializer>("machine")));
            Container.RegisterInstance(new UserDataService(Container.Resolve<BaseDataSyncService.Initializer>("machine")));
            Container.RegisterInstance(new LocationsService(Container.Resolve<BaseDataSyncService.Initializer>("machine")));
            Container.RegisterInstance(new EstopEventService(Container.Resolve<BaseDataSyncService.Initializer>("machine")));
            Container.RegisterInstance(new MachineService(Container.Resolve<BaseDataSyncService.Initializer>("machine")));
            // ContainerControlledLifetimeManager makes the container hand out one shared
            // LocationDataRetriever instance.
            Container.RegisterType<IRetrieveLocationData, LocationDataRetriever>(new ContainerControlledLifetimeManager());
        }

        /// <summary>
        /// This is here so we can do a unit-test around retrieving our assembly version
        /// </summary>
        protected virtual Version GetGalrozaVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version;
        }

        private void RemoveRegisteredInstance(Type type, string instanceName = null)
        {
            var registrations = Container.Registrations;
            // ReSharper disable once RedundantEnumerableCastCall
            var baseInitializerContainerRegistration = registrations.Cast<IContainerRegistration>()
                .FirstOrDefault(r => r.RegisteredType == type && r.Name == instanceName);
            // Does nothing if no registration matches or it has no lifetime manager.
            baseInitializerContainerRegistration?.LifetimeManager?.RemoveValue();
        }

        public async Task SyncEverything()
        {
            // Does nothing until Initialize has completed, since the syncers it resolves are
            // registered during startup.
            if (!IsCloudSupportInitialized) { return; }
            await SyncPastAndPresentData();
        }

        protected virtual async Task SyncPastAndPresentData()
        {
            var pastDataSyncHelper = Container.Resolve<PastDataSynchronizationHelper>();
            var setSyncHelper = Container.Resolve<IItemsSyncer<ExerciseSet>>();
            var romSyncer = Container.Resolve<IItemsSyncer<RangeOfMotion2>>();
            var estopSyncer = Container.Resolve<IItemsSyncer<EstopStatusEvent>>();
            // Runs sequentially: past data first, then sets, range of motion and estop events,
            // each over all items its finder selects.
            await pastDataSyncHelper.SyncData();
            await setSyncHelper.PerformSyncPass(new AnyAndAllSetsFinder());
            await romSyncer.PerformSyncPass(new AnyAndAllRangesFinder());
            await estopSyncer.PerformSyncPass(new AnyAndAllEventsFinder());
        }

        private void InitializeMessageQueue(MessageQueueConfig queueConfig)
        {
            var messageQueue = CreateMessageQueue(queueConfig);
            Container.RegisterInstance(messageQueue);
            // Added directly with MachineOptions and not resolved from the container, so no
            // OnException subscription is attached to this processor.
            messageQueue.AddProcessor(new LocationSetProcessor(MachineOptions));
            // Must follow the queue registration above, because RegisterNotifyingMessageProcessor
            // resolves IMessageQueue.
            RegisterNotifyingMessageProcessor<PastUserMatchedProcessor>();
        }

        protected virtual IMessageQueue CreateMessageQueue(MessageQueueConfig queueConfig)
        {
            // Virtual so a subclass can supply a different queue; the queue uses the container's
            // SessionWrapper.
            return new MessageQueue(queueConfig, Container.Resolve<SessionWrapper>());
        }

        protected virtual CloudConfig ReadMachineCloudConfig(string configDirectory)
        {
            // FileMode.Open throws if arxcredentials.json is not in the config directory; the
            // stream is closed once the config is loaded.
            using (var fs = new FileStream(Path.Combine(configDirectory, "arxcredentials.json"), FileMode.Open, FileAccess.Read))
            {
                return GalrozaCloudConfig.Load(fs).Config;
            }
        }

        private async Task<MessageQueueConfig> EnsureMachineIsRegistered()
        {
            return await Container.Resolve<MachineRegistrationService>().EnsureMachineIsRegistered();
        }

        private bool IsMachineRegistered()
        {
            return Container.Resolve<MachineRegistrationService>().IsMachineRegistered();
        }

        private void RegisterGalrozaCodeBrokerWithContainer()
        {
            // Requires the "datasync" CloudConfig, registered either from loaded credentials or
            // from a credentials update message.
            Container.RegisterInstance(new GalrozaUserCodeOauthBroker(Container.Resolve<CloudConfig>("datasync"), MachineOptions));
            var userDataRetreiver = new UserDataRetriever(
                Container.Resolve<UserTokenCodeDownloader>(),
                Container.Resolve<GalrozaUserCodeOauthBroker>(),
                Container.Resolve<SessionWrapper>());
            // The user message processors registered below are resolved after this, so they can
            // depend on IRetrieveUserData.
            Container.RegisterInstance<IRetrieveUserData>(userDataRetreiver);
            RegisterNotifyingMessageProcessor<UserAllowedAtLocationProcessor>();
            RegisterNotifyingMessageProcessor<UserProfileUpdatedProcessor>();
            RegisterNotifyingMessageProcessor<UserRangeOfMotionUpdatedProcessor>();
            RegisterNotifyingMessageProcessor<UserRangeOfMotion2UpdatedProcessor>();
        }

        private T RegisterNotifyingMessageProcessor<T>() where T : NotifyingMessageProcessor
        {
            // The processor is resolved from the container, subscribed for exceptions and then
            // added to the registered queue, so the queue must be registered first.
            var messageProcessor = Container.Resolve<T>();
            messageProcessor.OnException += (s, e) =>
            {
                EmailDeveloperFromException(e.Subject, e.Exception);
            };
            Container.Resolve<IMessageQueue>().AddProcessor(messageProcessor);
            return messageProcessor;
        }

        private void EmailDeveloperFromException(string subject, Exception exception)
        {
            // If nothing subscribes to OnException, the exception is dropped.
            OnException?.Invoke(this, new NotifyExceptionEventArgs(subject, exception));
        }
    }
}
