/*
 * Tests UserDao and PinAuthDao queries on a fresh embedded Firebird database per test. AddUser
 * saves each user in its own session and transaction, and the checks open a new session, so they
 * read what was stored. Soft deletion runs inside a transaction, and the user stays loadable by id
 * afterwards.
 */
using System;
using System.Linq;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Xunit;

namespace Galroza.Tests.Data
{
    public class UserDaoTests : IDisposable
    {
        private readonly FirebirdDatabase _db = new FirebirdDatabase();

        public void Dispose() => _db.Dispose();

        private User AddUser(string first, string last, string clientId = null, string cloudId = null, DateTime? created = null)
        {
            return _db.Wrapper.RunInSession(f =>
            {
                var dao = f.Get<UserDao>();
                // CreateDate falls back to the current time when none is given.
                var user = new User { FirstName = first, LastName = last, ClientId = clientId, CloudId = cloudId, CreateDate = created ?? DateTime.Now };
                return dao.RunInTransaction(() => dao.Save(user));
            });
        }

        [Fact]
        public void FindsUsersByClientIdAndByFullNameAndHidesSoftDeletedOnes()
        {
            var ann = AddUser("Mary Ann", "van Dyke", clientId: "0042");
            // Same full name as the first user, split differently between first and last name.
            AddUser("Mary", "Ann van Dyke");
            var bob = AddUser("Bob", "Stone");

            _db.Wrapper.RunInSession(f =>
            {
                var dao = f.Get<UserDao>();
                Assert.Equal(ann.Id, dao.GetUserByClientId("0042").Id);
                // A null client id finds no user and returns null without throwing.
                Assert.Null(dao.GetUserByClientId(null));

                // The first split of the name that matches wins: "Mary" + "Ann van Dyke".
                var found = dao.GetUsersWithName("Mary Ann van Dyke");
                Assert.Equal("Ann van Dyke", Assert.Single(found).LastName);

                // The prefix match ignores case: "bo" finds only Bob.
                Assert.Equal(new[] { "Bob" }, dao.GetUsersThatNameStartsWith("bo").Select(u => u.FirstName));

                dao.RunInTransaction(() =>
                {
                    dao.SoftDelete(dao.GetById(bob.Id));
                    return true;
                });
            });

            _db.Wrapper.RunInSession(f =>
            {
                var dao = f.Get<UserDao>();
                Assert.True(dao.GetById(bob.Id).Deleted);
                // Once soft-deleted, Bob is still loaded by GetById with Deleted set, but both
                // name searches skip him.
                Assert.Empty(dao.GetUsersThatNameStartsWith("Bob"));
                Assert.Empty(dao.GetUsersWithName("Bob Stone"));
            });
        }

        [Fact]
        public void DuplicateAndSyncQueriesSeeCloudIdsAndCreationDates()
        {
            var created = new DateTime(2020, 5, 6, 7, 8, 9);
            // A and B share cloud-1, A and C share a creation date, and D has no cloud id.
            AddUser("A", "One", cloudId: "cloud-1", created: created);
            AddUser("B", "Two", cloudId: "cloud-1", created: created.AddDays(1));
            var deleted = AddUser("C", "Three", cloudId: "cloud-2", created: created);
            AddUser("D", "Four", created: created.AddDays(2));

            _db.Wrapper.RunInSession(f =>
            {
                var dao = f.Get<UserDao>();
                // cloud-1 is the only duplicated cloud id and the shared date the only duplicated
                // creation date, with two users on it. D is the one user without a cloud id.
                Assert.True(dao.HasDuplicates());
                Assert.Equal(new[] { "cloud-1" }, dao.GetDuplicatedCloudIds());
                Assert.Equal(new[] { created }, dao.GetDuplicatedCreationDates());
                Assert.Equal(2, dao.GetByCreationDate(new[] { created }).Count());
                Assert.Equal(1, dao.CountUsersWithoutCloudId());

                dao.RunInTransaction(() =>
                {
                    dao.SoftDelete(dao.GetById(deleted.Id));
                    return true;
                });
                // After C is soft-deleted, cloud-2 drops out of the synced ids, while cloud-1 is
                // listed once for each of its two users.
                Assert.Equal(new[] { "cloud-1", "cloud-1" }, dao.GetSyncedCloudIds().OrderBy(c => c));
            });
        }

        [Fact]
        public void PinCodeMatchesOnlyItsOwnUser()
        {
            var ann = AddUser("Ann", "Pin");
            var bob = AddUser("Bob", "Pin");
            _db.Wrapper.RunInSession(f =>
            {
                var dao = f.Get<PinAuthDao>();
                dao.RunInTransaction(() => dao.Save(new PinAuth { User = ann, Pin = "1234" }));
                Assert.True(dao.VerifyPinCodeMatchesUser(ann, "1234"));
                Assert.False(dao.VerifyPinCodeMatchesUser(ann, "4321"));
                // A PIN matches only its own user: a wrong PIN fails, and Bob fails with Ann's
                // PIN.
                Assert.False(dao.VerifyPinCodeMatchesUser(bob, "1234"));
            });
        }
    }
}
