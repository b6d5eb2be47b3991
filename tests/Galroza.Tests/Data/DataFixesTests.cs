/*
 * Runs the data-fix and account-merge services against a fresh embedded Firebird database, which
 * xUnit gives each test through a new class instance. Sets are written through ExerciseSetDao
 * inside a session and transaction via Run. The services then change them, and later Run calls
 * read the results back. The first test resolves DataFixer from a Unity container that
 * DataFixesModule fills after the session wrapper and machine options are registered in it. The
 * second test calls DataMerger directly.
 */
using System;
using System.Linq;
using Galroza.Config;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Model;
using Galroza.Services.DataFixes;
using Galroza.Services.DataFixes.Fixer;
using Galroza.Services.DataFixes.Prism;
using Unity;
using Xunit;

namespace Galroza.Tests.Data
{
    public class DataFixesTests : IDisposable
    {
        private readonly FirebirdDatabase _db = new FirebirdDatabase();
        private readonly MachineOptions _options = new MachineOptions
        {
            MachineType = MachineType.Omni,
            MachineGuid = "m-1",
            LocationId = 12,
            HardwareRevision = HardwareRevision.Scx11
        };

        public void Dispose() => _db.Dispose();

        /// <summary>
        /// Opens a session, takes its ExerciseSetDao and runs the call in one transaction,
        /// returning the call's result; saves and reads both go through it.
        /// </summary>
        private T Run<T>(Func<ExerciseSetDao, T> call) => _db.Wrapper.RunInSession(f =>
        {
            var dao = f.Get<ExerciseSetDao>();
            return dao.RunInTransaction(() => call(dao));
        });

        private User NewUser(string name) => _db.SaveUser(new User { FirstName = name, LastName = "Fix" });

        private ExerciseSet NewSet(User user, string guid, int location, HardwareRevision revision, bool? isOriginal, string cloudId = null, ExerciseSet comparison = null)
        {
            return new ExerciseSet(1)
            {
                User = user, Exercise = ExerciseType.Row, MachineType = MachineType.Omni, ExerciseDate = DateTime.Now, LastUpdate = DateTime.Now,
                MachineGuid = guid, LocationId = location, HardwareRevision = revision, IsOriginal = isOriginal, CloudId = cloudId, ComparisonSet = comparison
            };
        }

        [Fact]
        public void DataFixerFromItsModuleFillsMissingValuesAndBreaksCrossUserComparisons()
        {
            var ann = NewUser("Ann");
            var bob = NewUser("Bob");
            // Ann's local set lacks its machine identity: no guid, location -1, an Unknown
            // revision and no IsOriginal. The fixer is expected to fill these from _options.
            var local = Run(d => d.Save(NewSet(ann, null, -1, HardwareRevision.Unknown, null)));
            // Carries another machine's identity and a cloud id, so only IsOriginal is filled, as
            // false, and the rest is kept.
            var foreign = Run(d => d.Save(NewSet(ann, "other", 5, HardwareRevision.V3, null, "cloud-f")));
            var bobs = Run(d => d.Save(NewSet(bob, "m-1", 12, HardwareRevision.Scx11, true)));
            // Ann's set compares against Bob's set, a link between two users that the fixer
            // removes.
            var crossed = Run(d => d.Save(NewSet(ann, "m-1", 12, HardwareRevision.Scx11, true, comparison: bobs)));

            var container = new UnityContainer();
            container.RegisterInstance(_db.Wrapper);
            container.RegisterInstance(_options);
            new DataFixesModule(container).Initialize();
            var fixer = container.Resolve<DataFixer>();
            // The module registers DataFixer as one shared instance.
            Assert.Same(fixer, container.Resolve<DataFixer>());

            // NeedsFixes is true before Execute because of the sets above, and false at the end
            // once they are fixed. Execute is waited on so the checks see the finished work, by
            // then four tasks in all.
            Assert.True(fixer.NeedsFixes());
            fixer.Execute().Wait();
            Assert.True(fixer.Finished);
            Assert.Equal(4, fixer.Tasks.Count);

            Run(d =>
            {
                var fixedLocal = d.GetById(local.Id);
                Assert.Equal(("m-1", 12, HardwareRevision.Scx11, (bool?) true),
                    (fixedLocal.MachineGuid, fixedLocal.LocationId, fixedLocal.HardwareRevision, fixedLocal.IsOriginal));
                var fixedForeign = d.GetById(foreign.Id);
                Assert.Equal(("other", 5, HardwareRevision.V3, (bool?) false),
                    (fixedForeign.MachineGuid, fixedForeign.LocationId, fixedForeign.HardwareRevision, fixedForeign.IsOriginal));
                Assert.Null(d.GetById(crossed.Id).ComparisonSet);
                return true;
            });
            Assert.False(fixer.NeedsFixes());
        }

        [Fact]
        public void MergingAccountsMovesSetsAndSoftDeletesTheOldUser()
        {
            var from = NewUser("Old");
            var to = NewUser("New");
            Run(d => d.Save(NewSet(from, "m-1", 12, HardwareRevision.Scx11, true)));

            // Moves every set of the old user to the new one. The old user row stays but is marked
            // Deleted, so GetById still loads it.
            new DataMerger(_db.Wrapper).MergeAccounts(from, to);

            _db.Wrapper.RunInSession(f =>
            {
                Assert.True(f.Get<UserDao>().GetById(from.Id).Deleted);
                Assert.Equal(new[] { to.Id }, f.Get<ExerciseSetDao>().GetAll().Select(s => s.User.Id));
            });
        }
    }
}
