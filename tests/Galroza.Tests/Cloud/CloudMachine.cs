using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Data;
using Galroza.Infrastructure.Events;
using Galroza.Model;
using Galroza.Services.DataSync.Queue;
using Galroza.Services.DataSync.Setup;
using Galroza.Services.FilePaths;
using Galroza.StandInServer;
using Galroza.Tests.Data;
using Newtonsoft.Json;
using Prism.Events;
using Unity;
using Xunit;

namespace Galroza.Tests.Cloud
{
    /// <summary>
    /// The tests that change the program's paths (Paths.WritablePath / ApplicationPath) run one at a time.
    /// </summary>
    [CollectionDefinition("Paths")]
    public class PathsCollection
    {
    }

    /// <summary>
    /// A machine joined up the way the program joins it (container, event aggregator, options, database, cloud
    /// support), with its program and writable folders pointed at a temporary folder and its cloud at the stand-in
    /// server on 127.0.0.1.
    /// </summary>
    public sealed class CloudMachine : IDisposable
    {
        public CloudMachine()
        {
            // With no arguments Start probes for a free loopback port, so each machine gets its
            // own server.
            Server = StandInServer.StandInServer.Start();
            Location = Server.Cloud.AddLocation("Iron Works", "Springfield", "IL", "(555) 010-2000");
            Server.Cloud.AdminLocationId = Location.Id;

            // The GUID in the name keeps machines created side by side from sharing a folder.
            Folder = Path.Combine(Path.GetTempPath(), "galroza-cloud-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // Both paths point at Folder, so whatever the program reads or writes under either one
            // lands in this folder; the previous paths return on Dispose.
            _paths = UsePaths(Folder, Folder);
            File.WriteAllText(Path.Combine(Folder, "arxcredentials.json"), JsonConvert.SerializeObject(new
            {
                installed = new
                {
                    client_id = Server.Cloud.MachineClientId,
                    client_secret = Server.Cloud.MachineClientSecret,
                    auth_uri = Server.Cloud.AuthUri,
                    token_uri = Server.Cloud.TokenUri
                }
            }));

            Database = new FirebirdDatabase();
            Options = new MachineOptions { MachineType = MachineType.Omni, UpdateChannel = "stable", HardwareRevision = HardwareRevision.Scx11 };
            // This is a static holder, so the options are also set for code that reads them from
            // there rather than from the container.
            GloballyAvailableMachineOptions.MachineOptions = Options;
            Container.RegisterInstance(Options);
            Container.RegisterInstance<IEventAggregator>(Events);
            Container.RegisterInstance(Database.Wrapper);

            CloudSupport = new GalrozaCloudSupport(Container, Options, Events);
            CloudSupport.InitializeMachineConfig(Folder);
            // Each exception is kept as "subject: exception" text.
            CloudSupport.OnException += (s, e) => Exceptions.Add(e.Subject + ": " + e.Exception);
            Events.GetEvent<AllCloudServicesRegistered>().Subscribe(() => AllServicesRegistered = true);
        }

        private readonly IDisposable _paths;

        public StandInServer.StandInServer Server { get; }
        public Galroza.StandInServer.Cloud.Location Location { get; }
        public string Folder { get; }
        public FirebirdDatabase Database { get; }
        public UnityContainer Container { get; } = new UnityContainer();
        public EventAggregator Events { get; } = new EventAggregator();
        public MachineOptions Options { get; }
        public GalrozaCloudSupport CloudSupport { get; }
        public List<string> Exceptions { get; } = new List<string>();
        public bool AllServicesRegistered { get; private set; }

        /// <summary>The embedded browser: it follows the cloud page's redirect back to the program.</summary>
        public HttpClient Browser { get; } = new HttpClient();

        public SessionWrapper Wrapper => Database.Wrapper;

        /// <summary>Points the program's paths at the given folders until the result is disposed.</summary>
        public static IDisposable UsePaths(string applicationPath, string writablePath)
        {
            // GetField returns null if either private field is renamed, and the GetValue call
            // below then throws a NullReferenceException.
            var application = typeof(Paths).GetField("_applicationPath", BindingFlags.NonPublic | BindingFlags.Static);
            var writable = typeof(Paths).GetField("_writablePath", BindingFlags.NonPublic | BindingFlags.Static);
            // The old values are captured before being overwritten, so nested uses restore
            // correctly when disposed in reverse order.
            var before = (application.GetValue(null), writable.GetValue(null));
            application.SetValue(null, applicationPath);
            writable.SetValue(null, writablePath);
            // Disposable.Create runs the restore only on the first Dispose, so disposing twice
            // does nothing more.
            return System.Reactive.Disposables.Disposable.Create(() =>
            {
                application.SetValue(null, before.Item1);
                writable.SetValue(null, before.Item2);
            });
        }

        /// <summary>
        /// Sets the machine up for the cloud as "Set up GALROZA Cloud?" does (register, queue, location setup page,
        /// machine credentials), then starts cloud support.
        /// </summary>
        public async Task SetUpAndInitialize()
        {
            // Instead of opening a browser, the page is fetched with HttpClient, which follows
            // redirects by default and so reaches the program's return URL.
            CloudSupport.RegisterOpenAndCloseBrowserActions(url => Browser.GetAsync(url));
            await CloudSupport.SetupMessageQueue();
            CloudSupport.StartMessageQueue();
            await CloudSupport.EnsurePhaseTwoInitialized();
            // Cloud support is initialized only once the options hold a location id, which is
            // polled for because nothing here waits for it directly.
            await Eventually(() => Options.HasLocationId());
            await CloudSupport.Initialize();
        }

        /// <summary>
        /// Checks the condition every 100 ms; a condition that is already true returns at once, and
        /// once the deadline passes Assert.True throws and fails the test, so the default 20
        /// seconds allows about 200 checks.
        /// </summary>
        public static async Task Eventually(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "Timed out waiting for the condition");
                await Task.Delay(100);
            }
        }

        public void Dispose()
        {
            try
            {
                // Resolve would throw if no message queue was registered, so the check lets
                // machines that never set up a queue be disposed.
                if (Container.IsRegistered<IMessageQueue>())
                {
                    Container.Resolve<IMessageQueue>().Stop();
                }
            }
            finally
            {
                // These run in the finally block, so the server, database and paths are released
                // even if stopping the queue throws.
                Server.Dispose();
                Database.Dispose();
                _paths.Dispose();
            }
        }
    }
}
