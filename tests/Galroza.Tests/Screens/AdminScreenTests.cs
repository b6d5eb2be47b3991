/*
 * Tests the admin and data-export view models against a Firebird test database made for each test
 * and disposed afterwards. SaveUsers writes users in one session and transaction, and the view
 * models are expected to see rows saved after they were built. Prism's EventAggregator is used to
 * count published events.
 */
using System;
using System.Linq;
using Galroza.Config;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Events;
using Galroza.Model;
using Galroza.Services.DataExport;
using Galroza.Tests.Data;
using Galroza.ViewModels;
using Prism.Events;
using Xunit;

namespace Galroza.Tests.Screens
{
    public class AdminScreenTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own database, released
        /// in Dispose.
        /// </summary>
        private readonly FirebirdDatabase _db = new FirebirdDatabase();
        private readonly EventAggregator _events = new EventAggregator();

        public void Dispose() => _db.Dispose();

        private void SaveUsers(params User[] users)
        {
            _db.Wrapper.RunInSession(f =>
            {
                var dao = f.Get<UserDao>();
                // All users are saved in one transaction; the lambda returns true as the
                // transaction's result.
                return dao.RunInTransaction(() =>
                {
                    foreach (var user in users)
                    {
                        dao.Save(user);
                    }
                    return true;
                });
            });
        }

        [Fact]
        public void AdminOffersClientIdLoginOnlyWhenClientsHaveNoNameAndKeepsTheCalibrationSetting()
        {
            // A client with both a name and a client id does not count, so HasClientIdPeople stays
            // false until a client with only an id is saved.
            SaveUsers(new User { FirstName = "Named", LastName = "Client", ClientId = "0042" });
            var options = new MachineOptions { MachineType = MachineType.Horizontal, HardwareRevision = HardwareRevision.V2 };
            var clientIdLogins = 0;
            _events.GetEvent<EnteredLoginWithClientId>().Subscribe(() => clientIdLogins++);

            var vm = new AdminScreenViewModel(_events, options, new UserDataImportExportService(_db.Wrapper),
                new DataExportService(_db.Wrapper), _db.Wrapper, null, new NoCloudData());
            Assert.False(vm.HasClientIdPeople);
            Assert.Equal("Undefined", vm.LocationName);
            // With a horizontal V2 machine, the calibration option is expected to be visible.
            Assert.True(vm.CalibrationVisible);

            SaveUsers(new User { ClientId = "0043" });
            Assert.True(vm.HasClientIdPeople);
            vm.LoginWithClientIdCommand.Execute();
            Assert.Equal(1, clientIdLogins);

            // CalibrationEnabled is the inverse of options.DisableCalibration and writes straight
            // through to the options object.
            vm.CalibrationEnabled = false;
            Assert.True(options.DisableCalibration);
        }

        [Fact]
        public void DataExportPicksEveryClientWithTheEnteredNameOnce()
        {
            // Two clients share the name Ann Lee, one name only partly matches the search below,
            // and one matches nothing.
            SaveUsers(new User { FirstName = "Ann", LastName = "Lee" }, new User { FirstName = "Ann", LastName = "Lee" },
                new User { FirstName = "Anna", LastName = "Moss" }, new User { FirstName = "Bob", LastName = "Lee" });
            var vm = new DataExportViewModel(_events, _db.Wrapper, new DataExportService(_db.Wrapper));
            Assert.False(vm.AddUserCommand.CanExecute());
            Assert.False(vm.ExportCommand.CanExecute());

            vm.EnteredClientName = "an";
            // 'an' matches both Ann Lee and Anna Moss regardless of case, and each distinct name
            // appears once, so the two Ann Lee clients give one entry.
            Assert.Equal(new[] { "Ann Lee", "Anna Moss" }, vm.ClientsWithName.OrderBy(n => n));

            vm.EnteredClientName = "Ann Lee";
            // Adding a full name selects every client with that name and clears the entry; adding
            // it again adds no duplicates, so the count stays 2.
            vm.AddUserCommand.Execute();
            vm.EnteredClientName = "Ann Lee";
            vm.AddUserCommand.Execute();
            Assert.Equal(2, vm.SelectedUsers.Count);
            Assert.All(vm.SelectedUsers, u => Assert.Equal("Ann Lee", u.Name));
            Assert.Equal("", vm.EnteredClientName);
            Assert.True(vm.ExportCommand.CanExecute());

            // A partial name selects nobody.
            vm.EnteredClientName = "Ann";
            vm.AddUserCommand.Execute();
            Assert.Equal(2, vm.SelectedUsers.Count);

            vm.RemoveUserCommand.Execute(vm.SelectedUsers[0]);
            vm.RemoveUserCommand.Execute(vm.SelectedUsers[0]);
            // Export is enabled only while at least one user is selected.
            Assert.False(vm.ExportCommand.CanExecute());
        }
    }
}
