/*
 * Runs the automatic update flow against the StandInServer's update endpoint, which serves files
 * from a temp channel folder. Publish writes a version file, an installer and a "length|sha256"
 * digest into the stable channel. RunCycle builds an AutomaticUpdateService from a fixed local
 * version, the remote client and a no-op installer, runs one CombinedAutomaticUpdateTask and
 * records which properties changed. A handler attached in the constructor and removed in Dispose
 * collects messages from the static AutomaticUpdateEventSource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Services.OperationsNotification.Interfaces;
using Galroza.Updater;
using Galroza.Updater.RetryPolicy;
using Xunit;

namespace Galroza.Tests.Cloud
{
    public class UpdaterTests : IDisposable
    {
        private readonly StandInServer.StandInServer _server = StandInServer.StandInServer.Start();
        private readonly string _root = Path.Combine(Path.GetTempPath(), "galroza-update-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _notifications = new List<string>();
        /// <summary>
        /// 20000 generated bytes; each value i*7 is truncated to a byte. The content only has to
        /// survive the download and match its hash.
        /// </summary>
        private readonly byte[] _installer = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray();

        public UpdaterTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "channel", "stable"));
            _server.Updates.Directory = Path.Combine(_root, "channel");
            // Notify lives on the static Log, so the handler is removed in Dispose to keep
            // finished test instances from receiving later events.
            AutomaticUpdateEventSource.Log.Notify += Notified;
        }

        public void Dispose()
        {
            AutomaticUpdateEventSource.Log.Notify -= Notified;
            _server.Dispose();
        }

        private void Notified(MessageType type, MessageCategory category, string message, string details) => _notifications.Add(message);

        /// <summary>
        /// The default digest is "{byte count}|{lowercase hex SHA-256}"; passing digest replaces it
        /// so a mismatch can be published.
        /// </summary>
        private void Publish(string version, byte[] installer, string digest = null)
        {
            var folder = Path.Combine(_root, "channel", "stable");
            File.WriteAllText(Path.Combine(folder, "Galroza_version.txt"), version);
            File.WriteAllBytes(Path.Combine(folder, $"Galroza_setup_{version}.exe"), installer);
            // Convert.ToHexString returns uppercase, so the hash is lowercased for the digest
            // text.
            var sha256 = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant();
            File.WriteAllText(Path.Combine(folder, $"Galroza_setup_{version}.exe.digest"), digest ?? $"{installer.Length}|{sha256}");
        }

        /// <summary>
        /// The client reads from the stable channel URL, downloads into _root and retries under the
        /// given attempt limit.
        /// </summary>
        private RemoteUpdateClient RemoteClient(int maxTries = 3) =>
            new RemoteUpdateClient(new HttpClient(), _server.UpdatesUrl + "/stable", "Galroza", _root,
                new SetTimeAndAttemptsPolicy(maxTries, TimeSpan.FromMilliseconds(10)));

        private static async Task<(AutomaticUpdateService Service, List<string> Changes)> RunCycle(string localVersion, IUpdateClient remote)
        {
            var service = new AutomaticUpdateService(new SpecifiedVersionClient(new Version(localVersion)), remote, new NoOpInstaller());
            var changes = new List<string>();
            // The lock guards the list in case PropertyChanged is raised from more than one thread
            // during the run.
            service.PropertyChanged += (s, e) =>
            {
                lock (changes)
                {
                    changes.Add(e.PropertyName);
                }
            };
            await new CombinedAutomaticUpdateTask(service).Run(CancellationToken.None);
            return (service, changes);
        }

        [Fact]
        public async Task ANewerVersionIsDownloadedCheckedAndOfferedOnTheUpdateButton()
        {
            Publish("2.0.0.0", _installer);

            var (service, changes) = await RunCycle("1.5.0.0", RemoteClient());

            Assert.True(service.UpdateComplete);
            Assert.Equal(_installer, File.ReadAllBytes(service.InstallerExecutablePath));
            Assert.Contains(nameof(AutomaticUpdateService.UpdateComplete), changes);
            // The percentage is polled rather than asserted at once, allowing it to reach 100
            // after Run returns.
            await CloudMachine.Eventually(() => service.DownloadPercentage == 100);
            Assert.Contains("Installer Downloaded for: Galroza version: 2.0.0.0", _notifications);
        }

        [Fact]
        public async Task AnInstallerThatDoesNotMatchItsDigestIsNotOffered()
        {
            // The length is right but the hash is 64 zeros, so the check against the downloaded
            // bytes fails.
            Publish("2.0.0.0", _installer, $"{_installer.Length}|{new string('0', 64)}");

            var (service, _) = await RunCycle("1.5.0.0", RemoteClient());

            Assert.False(service.UpdateComplete);
            Assert.Contains("Installer download for: Galroza version: 2.0.0.0 failed!", _notifications);
        }

        [Fact]
        public async Task NothingIsDownloadedWhenTheInstalledVersionIsCurrent()
        {
            Publish("2.0.0.0", _installer);

            // The versions are equal: the only request is for the version file, and no property
            // changes are recorded.
            var (service, changes) = await RunCycle("2.0.0.0", RemoteClient());

            Assert.False(service.UpdateComplete);
            Assert.Empty(changes);
            Assert.Equal(new[] { "GET stable/Galroza_version.txt" }, _server.Updates.Requests);
        }

        [Fact]
        public async Task AMissingVersionFileIsRetriedOnlyAsOftenAsThePolicyAllows()
        {
            var version = await RemoteClient(maxTries: 3).GetVersion(CancellationToken.None);

            Assert.Equal(new Version(0, 0, 0, 0), version);
            Assert.Equal(3, _server.Updates.Requests.Count(r => r == "GET stable/Galroza_version.txt"));
        }
    }
}
