/*
 * Tests the exercise-set data service that Session.FromUser builds for a logged-in client, and the
 * sync queries of ExerciseSetDao, on a fresh embedded Firebird database per test. The constructor
 * saves one user with a cloud id. Every service is made for that user and the Omni machine
 * options, so saved sets take their user and machine identity from them. Services live in using
 * blocks, and a second service reads back what the first one stored. Saves are waited on so each
 * assertion sees the stored rows.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Galroza.Config;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Data.Events;
using Galroza.Data.Extensions;
using Galroza.Data.GraphTypes;
using Galroza.Data.Services;
using Galroza.Model;
using Galroza.Services.Session;
using Prism.Events;
using Xunit;

namespace Galroza.Tests.Data
{
    public class ExerciseSetDataTests : IDisposable
    {
        private readonly FirebirdDatabase _db = new FirebirdDatabase();
        private readonly EventAggregator _events = new EventAggregator();
        private readonly MachineOptions _options = new MachineOptions
        {
            MachineType = MachineType.Omni,
            MachineGuid = "machine-1",
            LocationId = 7,
            HardwareRevision = HardwareRevision.Scx11
        };
        private readonly User _user;

        public ExerciseSetDataTests()
        {
            _user = _db.SaveUser(new User { FirstName = "Set", LastName = "Owner", CloudId = "user-cloud" });
        }

        public void Dispose() => _db.Dispose();

        // The client's data services as the program makes them for a logged-in client.
        private IExerciseSetDataService NewService() => Session.FromUser(_events, _options, _db.Wrapper, _user, false).ExerciseSetService;

        [Fact]
        public void SavesSetsWithMachineIdentityAndReadsThemBackWithTheirGraphData()
        {
            var saved = 0;
            // Counts ExerciseSetSaved events on the shared aggregator; each SaveExerciseSet call
            // below raises one.
            _events.GetEvent<ExerciseSetSaved>().Subscribe(() => saved++);

            using (var service = NewService())
            {
                var set = service.CreateNewSet(ExerciseType.Row);
                set.ExerciseDate = new DateTime(2024, 1, 2, 10, 0, 0);
                set.LastUpdate = set.ExerciseDate;
                set.ElapsedSeconds = 42;
                set.RepScheme = "LoopingRepSequence";
                // 2000 padding characters inside a 14-character JSON wrapper give 2014 characters.
                // That length is asserted on read-back, so long rep-scheme text must be kept
                // whole.
                set.SerializedRepSchemeData = "{\"Padding\":\"" + new string('r', 2000) + "\"}";
                // 300 event objects, which ReadEventStreamData later returns as 300 entries.
                set.SerializedEventStreamData = "[" + string.Join(",", Enumerable.Repeat("{\"Type\":26}", 300)) + "]";
                set.DetailedData = new ObservableCollection<GraphModeDataPoint>
                {
                    new GraphModeDataPoint { Value = 12.5, Time = set.ExerciseDate },
                    new GraphModeDataPoint { Value = 30.25, Time = set.ExerciseDate.AddSeconds(1) }
                };
                service.SaveExerciseSet(set).Wait();

                // Made without the service, with no user, machine guid or machine type, and
                // location -1. Read back, it carries the user and machine-1 at location 7, and it
                // shares the first set's session value.
                var bare = new ExerciseSet(set.Session) { Exercise = ExerciseType.PullDown, ExerciseDate = new DateTime(2024, 1, 3), LastUpdate = new DateTime(2024, 1, 3), LocationId = -1 };
                service.SaveExerciseSet(bare).Wait();

                Assert.Equal(2, saved);
                // The latest exercise time is the bare set's date, the newer of the two.
                Assert.Equal(new DateTime(2024, 1, 3), service.GetLatestExerciseTime());
                Assert.Equal(new[] { ExerciseType.PullDown, ExerciseType.Row },
                    service.GetExercisesPerformed()[MachineType.Omni].Select(c => c.ExerciseType));
            }

            // A new service instance, created after the first is disposed, reads what was stored.
            using (var service = NewService())
            {
                var all = service.PagerForAll().FetchPage(0, 10).ToList();
                var bare = all.Single(s => s.Exercise == ExerciseType.PullDown);
                Assert.Equal((_user.Id, "machine-1", 7, MachineType.Omni), (bare.User.Id, bare.MachineGuid, bare.LocationId, bare.MachineType));

                // GetBySetId loads the Row set with its graph points in saved order and with
                // IsOriginal set to true.
                var row = service.GetBySetId(all.Single(s => s.Exercise == ExerciseType.Row).Id);
                Assert.Equal(new[] { 12.5, 30.25 }, row.DetailedData.Select(p => p.Value));
                Assert.Equal(bare.Session, row.Session);
                Assert.True(row.IsOriginal);
                Assert.Equal(2014, row.SerializedRepSchemeData.Length);
                Assert.Equal(300, row.ReadEventStreamData().Count);
            }
        }

        [Fact]
        public void PagersPageNewestFirstAndFilterByExercise()
        {
            using (var service = NewService())
            {
                // Days 2 and 4 become Row sets and days 1, 3 and 5 DeadLift sets, all in March
                // 2024.
                for (var day = 1; day <= 5; day++)
                {
                    var set = service.CreateNewSet(day % 2 == 0 ? ExerciseType.Row : ExerciseType.DeadLift);
                    set.ExerciseDate = new DateTime(2024, 3, day);
                    set.LastUpdate = set.ExerciseDate;
                    service.SaveExerciseSet(set).Wait();
                }

                var pager = service.PagerForAll();
                Assert.Equal(5, pager.TotalItems());
                // Five sets at two per page make three pages. The last page holds only day 1
                // because pages run newest first.
                Assert.Equal(3, pager.NumPages(2));
                Assert.Equal(new[] { 5, 4 }, pager.FetchPage(0, 2).Select(s => s.ExerciseDate.Day));
                Assert.Equal(new[] { 1 }, pager.FetchPage(2, 2).Select(s => s.ExerciseDate.Day));
                // A negative page index returns the same sets as page 0.
                Assert.Equal(new[] { 5, 4 }, pager.FetchPage(-1, 2).Select(s => s.ExerciseDate.Day));

                var rows = service.PagerForExercise(ExerciseConfiguration.Get(ExerciseType.Row, MachineType.Omni));
                Assert.Equal(new[] { 4, 2 }, rows.FetchPage(0, 10).Select(s => s.ExerciseDate.Day));
                // Row configured for the Alpha machine matches none of these Omni sets.
                Assert.Empty(service.PagerForExercise(ExerciseConfiguration.Get(ExerciseType.Row, MachineType.Alpha)).FetchPage(0, 10));
            }
        }

        [Fact]
        public void SetsNeedSyncingWhenNewOrChangedSinceTheirLastUpload()
        {
            var when = new DateTime(2024, 6, 1);
            int Save(string cloudId, DateTime lastUpdate, DateTime lastCloudUpdate) => _db.Wrapper.RunInSession(f =>
            {
                var dao = f.Get<ExerciseSetDao>();
                var set = new ExerciseSet(1) { User = _user, Exercise = ExerciseType.Row, ExerciseDate = when, CloudId = cloudId, LastUpdate = lastUpdate, LastCloudUpdate = lastCloudUpdate };
                return dao.RunInTransaction(() => dao.Save(set)).Id;
            });

            // Never uploaded: no cloud id and a LastCloudUpdate of DateTime.MinValue, so this set
            // needs syncing.
            var neverUploaded = Save(null, when, DateTime.MinValue);
            // Uploaded, then changed an hour later, so this set needs syncing again.
            var changedSinceUpload = Save("c-2", when.AddHours(1), when);
            // Uploaded an hour after its last change, so this set is up to date and left out.
            Save("c-3", when, when.AddHours(1));

            _db.Wrapper.RunInSession(f =>
            {
                var dao = f.Get<ExerciseSetDao>();
                // The all-users query and the per-user query, both limited to 10 here, each return
                // exactly the first two sets.
                Assert.Equal(new[] { neverUploaded, changedSinceUpload }, dao.GetSetsThatNeedSyncing(10).Select(s => s.Id).OrderBy(i => i));
                Assert.Equal(new[] { neverUploaded, changedSinceUpload }, dao.GetSetsForUserThatNeedSyncing(_user, 10).Select(s => s.Id).OrderBy(i => i));
                Assert.Equal("c-2", dao.GetByCloudId("c-2").CloudId);
            });
        }
    }
}
