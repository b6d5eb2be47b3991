/*
 * Exercises the cloud sync of one machine end to end, each test driving a fresh CloudMachine whose
 * fake cloud server, fake browser and local database stand in for the outside world. Tests seed
 * the fake cloud, run setup and initialization, and then check what reached the cloud and what
 * reached the local database. The private helpers read and write the local database through the
 * machine's session wrapper, each inside one transaction. _machine.Exceptions collects every error
 * and message the machine reports, so tests assert on its exact contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.ExerciseSets.CloudService;
using Galroza.Services.DataSync.OAuth.Flow.NewUser;
using Galroza.Services.DataSync.OAuth.Flow.PastDataUserHookup;
using Galroza.Services.DataSync.Queue;
using Galroza.Services.DataSync.Setup;
using Galroza.Services.DataSync.Services.Locations;
using Google;
using Newtonsoft.Json;
using Unity;
using Xunit;

namespace Galroza.Tests.Cloud
{
    [Collection("Paths")]
    public class CloudSyncTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own machine, and
        /// Dispose releases it afterwards.
        /// </summary>
        private readonly CloudMachine _machine = new CloudMachine();

        public void Dispose() => _machine.Dispose();

        /// <summary>
        /// The revocation test polls this until it returns null, which is how it sees the user
        /// removed locally.
        /// </summary>
        private User LocalUser(string cloudId) => _machine.Wrapper.RunInSession(f =>
        {
            var dao = f.Get<UserDao>();
            return dao.RunInTransaction(() => dao.GetByCloudId(cloudId));
        });

        /// <summary>
        /// Filters in memory after loading every set, so sets with no user are skipped.
        /// </summary>
        private ExerciseSet[] LocalSets(User user) => _machine.Wrapper.RunInSession(f =>
        {
            var dao = f.Get<ExerciseSetDao>();
            return dao.RunInTransaction(() => dao.GetAll().Where(s => s.User != null && s.User.Id == user.Id).ToArray());
        });

        /// <summary>
        /// Each set is tagged with this machine's guid and location, so it counts as the machine's
        /// own local data. Loads and dates step with the index: for a count of 12, loads run from
        /// 50 to 61 and dates go back one minute per set.
        /// </summary>
        private void SaveLocalSets(User user, int count) => _machine.Wrapper.RunInSession(f =>
        {
            var dao = f.Get<ExerciseSetDao>();
            dao.RunInTransaction(() =>
            {
                for (var i = 0; i < count; i++)
                {
                    dao.Save(new ExerciseSet(7)
                    {
                        User = user,
                        Exercise = ExerciseType.ChestPress,
                        ExerciseDate = DateTime.Now.AddMinutes(-i),
                        LastUpdate = DateTime.Now,
                        MaxLoad = 50 + i,
                        MachineGuid = _machine.Options.MachineGuid,
                        LocationId = _machine.Options.LocationId
                    });
                }

                return true;
            });
        });

        /// <summary>
        /// Builds a set the way the fake cloud stores it, by serializing with Newtonsoft and
        /// reparsing as a JsonObject. The number offsets both load and dates: number 3 gives
        /// MaxLoad 103 and a date 3 minutes after when. Every call gets a new CloudId and the guid
        /// of another machine.
        /// </summary>
        private static JsonObject CloudSet(int number, DateTime when) => JsonNode.Parse(JsonConvert.SerializeObject(new CloudExerciseSet
        {
            LocalId = number,
            CloudId = Guid.NewGuid().ToString(),
            MachineGuid = "another-machine",
            Exercise = ExerciseType.Row,
            MaxLoad = 100 + number,
            ExerciseDate = when.AddMinutes(number),
            LastLocalUpdate = when.AddMinutes(number),
            SessionId = 3
        })).AsObject();

        [Fact]
        public async Task SettingUpTheCloudRegistersTheMachineAndPlacesItAtItsLocation()
        {
            // The fake browser opens the setup page, and that page is where the location gets
            // chosen.
            _machine.CloudSupport.RegisterOpenAndCloseBrowserActions(url => _machine.Browser.GetAsync(url));
            await _machine.CloudSupport.SetupMessageQueue();
            _machine.CloudSupport.StartMessageQueue();
            // The registration checked below has happened by the time this returns.
            await _machine.CloudSupport.EnsurePhaseTwoInitialized();

            var registered = _machine.Server.Cloud.Machines.Single();
            Assert.Equal(registered.Uuid, _machine.Options.MachineGuid);
            Assert.Equal("Omni", registered.MachineType);
            // The queue URL sent to the cloud must match the one saved in the machine folder.
            Assert.Equal(registered.QueueUrl, MessageQueueIO.Load(_machine.Folder).QueueUrl);
            Assert.Equal(registered.GalrozaCode, _machine.Options.MachineGalrozaCode);
            Assert.True(_machine.AllServicesRegistered);

            // The location chosen on the setup page reaches the machine through its queue.
            await CloudMachine.Eventually(() => _machine.Options.HasLocationId());
            Assert.Equal(_machine.Location.Id, _machine.Options.LocationId);
            Assert.True(_machine.CloudSupport.IsCloudSupportReady());
            Assert.Empty(_machine.Exceptions);
        }

        [Fact]
        public async Task AMachineCodeTheCloudRejectsIsTriedAgainOnlyAfterAPause()
        {
            await _machine.CloudSupport.SetupMessageQueue();
            _machine.CloudSupport.StartMessageQueue();
            // A code the cloud won't accept makes the token exchange fail.
            _machine.Options.MachineGalrozaCode = "not-the-machines-code";

            // Not awaited, because a rejected code leads to a pause before the next attempt.
            _ = _machine.CloudSupport.EnsurePhaseTwoInitialized();

            await CloudMachine.Eventually(() => _machine.Exceptions.Count > 0);
            // The extra second gives an immediate retry time to add a second exception, and
            // Assert.Single would then fail.
            await Task.Delay(TimeSpan.FromSeconds(1));
            Assert.Contains("TokenResponseException", Assert.Single(_machine.Exceptions));
            Assert.False(_machine.AllServicesRegistered);
        }

        [Fact]
        public async Task StartupSyncDownloadsTheLocationsUsersAndTheSyncCycleUploadsNewSetsInBatches()
        {
            var cloudUser = _machine.Server.Cloud.AddUser("Ada", "Lovelace", new DateTime(1985, 12, 10), _machine.Location.Id);
            var start = DateTime.UtcNow.AddDays(-3);
            // 30 cloud sets for the user, all from another machine.
            for (var i = 0; i < 30; i++)
            {
                _machine.Server.Cloud.AddSet(cloudUser.Uuid, CloudSet(i, start));
            }

            await _machine.SetUpAndInitialize();

            var registered = _machine.Server.Cloud.Machines.Single();
            Assert.Equal(Environment.MachineName, registered.ComputerName);
            var user = LocalUser(cloudUser.Uuid);
            Assert.Equal("Lovelace", user.LastName);
            Assert.Equal(cloudUser.GalrozaCode, user.TokenCode);
            // All 30 cloud sets were downloaded during startup.
            Assert.Equal(30, LocalSets(user).Length);

            SaveLocalSets(user, 12);
            await _machine.CloudSupport.SyncEverything();

            Assert.Equal(42, _machine.Server.Cloud.Users.Single().Sets.Count);
            // 30 downloaded plus 12 new makes 42 in the cloud, and the 12 new sets went up in two
            // batches, of 10 and 2.
            Assert.Equal(new[] { 10, 2 }, _machine.Server.Cloud.SetUploads);
            // After the upload, every local set has a cloud id and a cloud update time no earlier
            // than its local update.
            Assert.All(LocalSets(user), set => Assert.True(set.CloudId != null && set.LastCloudUpdate >= set.LastUpdate));
            // The startup download note is the only entry expected here.
            Assert.StartsWith("Users downloaded on startup: 1", Assert.Single(_machine.Exceptions));
        }

        [Fact]
        public async Task ALocalOnlyClientsSetsDoNotStopTheCloudClientsSetUpload()
        {
            var localOnly = _machine.Database.SaveUser(new User { FirstName = "Lou", LastName = "Local" });
            var cloudUser = _machine.Server.Cloud.AddUser("Ada", "Lovelace", new DateTime(1985, 12, 10), _machine.Location.Id);
            await _machine.SetUpAndInitialize();
            var user = LocalUser(cloudUser.Uuid);
            // The local-only user is saved first, so it has the lower id.
            Assert.True(localOnly.Id < user.Id);
            SaveLocalSets(localOnly, 2);
            SaveLocalSets(user, 3);

            await _machine.CloudSupport.SyncEverything();

            // Only the cloud user's 3 sets reach the cloud, and the local-only user's sets keep a
            // null CloudId.
            Assert.Equal(3, _machine.Server.Cloud.Users.Single().Sets.Count);
            Assert.All(LocalSets(user), set => Assert.NotNull(set.CloudId));
            Assert.All(LocalSets(localOnly), set => Assert.Null(set.CloudId));
            Assert.StartsWith("Users downloaded on startup: 1", Assert.Single(_machine.Exceptions));
        }

        [Fact]
        public async Task ARevokedUsersNewSetsArePushedBeforeTheirDataIsWiped()
        {
            var cloudUser = _machine.Server.Cloud.AddUser("Ada", "Lovelace", new DateTime(1985, 12, 10), _machine.Location.Id);
            await _machine.SetUpAndInitialize();
            var user = LocalUser(cloudUser.Uuid);
            SaveLocalSets(user, 2);

            // Once consent is revoked, the machine removes the user locally. The 2 unsynced sets
            // must already be in the cloud by the time the user is gone.
            _machine.Server.Cloud.RevokeConsent(cloudUser.Uuid, _machine.Location.Id);

            await CloudMachine.Eventually(() => LocalUser(cloudUser.Uuid) == null);
            Assert.Equal(2, _machine.Server.Cloud.Users.Single().Sets.Count);
            Assert.StartsWith("Users downloaded on startup: 1", Assert.Single(_machine.Exceptions));
        }

        [Fact]
        public async Task SignUpAndPastDataHookupInTheBrowserJoinTheUsersToTheCloud()
        {
            await _machine.SetUpAndInitialize();
            // The auth URI comes from the CloudConfig registered under the name "machine".
            var authUri = new Uri(_machine.Container.Resolve<CloudConfig>("machine").AuthorizationUri);

            // The names are appended to the URL, standing in for what a user would type into the
            // sign-up form.
            var signUp = await new NewUserCodeReceiver(url => _machine.Browser.GetAsync(url + "&firstName=Grace&lastName=Hopper"))
                .ReceiveCodeAsync(new NewUserRequestUrl(authUri) { LocationId = _machine.Options.LocationId });

            await CloudMachine.Eventually(() => LocalUser(signUp.Guid) != null);
            Assert.Equal("Hopper", LocalUser(signUp.Guid).LastName);
            Assert.Equal(signUp.GalrozaCode, LocalUser(signUp.Guid).TokenCode);

            // An existing local user is joined to the cloud through its LocalId. Afterwards, the
            // cloud guid must resolve to that same local Id rather than to a new user.
            var pastUser = _machine.Database.SaveUser(new User { FirstName = "Alan", LastName = "Turing", ClientId = "AT-1" });
            var hookup = await new PastDataUserHookupCodeReceiver(url => _machine.Browser.GetAsync(url))
                .ReceiveCodeAsync(new PastDataUserHookupUrl(authUri)
                {
                    LocationId = _machine.Options.LocationId,
                    MachineGuid = _machine.Options.MachineGuid,
                    LocalId = pastUser.Id
                });

            await CloudMachine.Eventually(() => LocalUser(hookup.Guid) != null);
            Assert.Equal(pastUser.Id, LocalUser(hookup.Guid).Id);
            Assert.Empty(_machine.Exceptions);
        }

        [Fact]
        public void APastDataUserMatchesOnlyALocalUserWithBothNames()
        {
            // The trailing space and the letter case differ from the local names, yet they still
            // match. The second user fails on the last name alone.
            var pastUser = new PastDataUserResponse { FirstName = "Alan ", LastName = "Turing" };

            Assert.True(pastUser.MatchesUser(new User { FirstName = "alan", LastName = "TURING" }));
            Assert.False(pastUser.MatchesUser(new User { FirstName = "Alan", LastName = "Kay" }));
        }

        [Fact]
        public async Task ScreensReadTheLocationFromTheCloudAndAMissingOneFailsAsACloudError()
        {
            await _machine.SetUpAndInitialize();
            var locations = _machine.Container.Resolve<IRetrieveLocationData>();

            var location = await locations.RetrieveLocationDataForId(_machine.Location.Id);

            Assert.Equal("Iron Works", location.Name);
            Assert.Equal("(555) 010-2000", location.Phone);
            // A second lookup is already complete when it is returned, so the location is kept
            // after the first call.
            Assert.True(locations.RetrieveLocationDataForId(_machine.Location.Id).IsCompleted);
            // An id the cloud doesn't know surfaces as a GoogleApiException.
            await Assert.ThrowsAsync<GoogleApiException>(async () => await locations.RetrieveLocationDataForId(404));
        }
    }
}
