/*
 * Tests client sign-in and new-client entry against a real test database. SingleUserLoginViewModel
 * matches an entered name against saved users and either logs the client in or, when names clash,
 * asks which client is meant. MultiUserLoginViewModel gathers distinct clients before logging them
 * in together. NewClientScreenViewModel checks the entered details and publishes them only when
 * every field is valid. The results are read from the events each view model publishes on the
 * test's aggregator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Galroza.Config;
using Galroza.Data.Domain;
using Galroza.Events;
using Galroza.Infrastructure.Events;
using Galroza.Internal;
using Galroza.Model;
using Galroza.Services.Licensing;
using Galroza.Services.Session;
using Galroza.Tests.Data;
using Galroza.ViewModels;
using Prism.Events;
using Xunit;

namespace Galroza.Tests.Shell
{
    public class SignInTests : IDisposable
    {
        private readonly FirebirdDatabase _db = new FirebirdDatabase();
        private readonly IEventAggregator _events = new EventAggregator();
        private readonly MachineOptions _options = new MachineOptions { MachineType = MachineType.Horizontal, MachineGuid = "machine-1", LocationId = 3 };

        public void Dispose() => _db.Dispose();

        private User AddUser(string first, string last)
        {
            return _db.SaveUser(new User { FirstName = first, LastName = last, CreateDate = DateTime.Now });
        }

        [Fact]
        public void SingleClientLogsInByNameAndTheirSessionSavesTheirSets()
        {
            var ann = AddUser("Ann", "Smith");
            // Bob is saved so the name filter has another client to leave out.
            AddUser("Bob", "Stone");
            User loggedIn = null;
            _events.GetEvent<SingleUserLoggedIn>().Subscribe(u => loggedIn = u);

            var viewModel = new SingleUserLoginViewModel(_db.Wrapper, _events, new LicenseStatus());
            viewModel.EnteredClientName = "Ann";
            // A partial name lists the matching full names, but login stays disabled until a full
            // name is entered.
            Assert.Equal(new[] { "Ann Smith" }, viewModel.ClientsWithName);
            Assert.False(viewModel.LoginCommand.CanExecute());
            viewModel.EnteredClientName = "Ann Smith";
            viewModel.LoginCommand.Execute();
            Assert.Equal(ann.Id, loggedIn.Id);

            var sessions = new SessionManager();
            // A session for the logged-in user with the database, as the app would open one.
            sessions.UpdateCurrentSession(Session.FromUser(_events, _options, _db.Wrapper, loggedIn, includeDashboard: true));
            var service = sessions.CurrentSession.ExerciseSetService;
            var set = service.CreateNewSet(ExerciseType.Row);
            set.ElapsedSeconds = 30;
            set.ExerciseDate = DateTime.Now;
            service.SaveExerciseSet(set).GetAwaiter().GetResult();

            // Sets belong to a client: Ann's service sees her set, and a new client's service sees
            // none.
            var otherClients = Session.FromUser(_events, _options, _db.Wrapper, AddUser("Cy", "Moss"), true).ExerciseSetService;
            Assert.Single(service.GetExercisesByTime(DateTime.Now, TimeSpan.FromHours(1)));
            Assert.Empty(otherClients.GetExercisesByTime(DateTime.Now, TimeSpan.FromHours(1)));
        }

        [Fact]
        public void SameNameAsksWhichClientBeforeLoggingIn()
        {
            AddUser("Ann", "Smith");
            // Two clients share one name.
            var second = AddUser("Ann", "Smith");
            string askedFor = null;
            User loggedIn = null;
            _events.GetEvent<MultipleUsersExistWithSameName>().Subscribe(name => askedFor = name);
            _events.GetEvent<SingleUserLoggedIn>().Subscribe(u => loggedIn = u);

            var viewModel = new SingleUserLoginViewModel(_db.Wrapper, _events, new LicenseStatus());
            viewModel.EnteredClientName = "Ann Smith";
            viewModel.LoginCommand.Execute();
            // A name that matches two clients asks which one is meant and logs no one in until a
            // client is chosen.
            Assert.Equal("Ann Smith", askedFor);
            Assert.Null(loggedIn);

            _events.GetEvent<UserSelected>().Publish(second);
            Assert.Equal(second.Id, loggedIn.Id);
        }

        [Fact]
        public void SeveralClientsLogInTogetherEachOnce()
        {
            var ann = AddUser("Ann", "Smith");
            var bob = AddUser("Bob", "Stone");
            List<User> loggedIn = null;
            _events.GetEvent<MultipleUsersLoggedIn>().Subscribe(users => loggedIn = users);

            var viewModel = new MultiUserLoginViewModel(_db.Wrapper, _events, new LicenseStatus());
            // Login is disabled until a client is added.
            Assert.False(viewModel.LoginCommand.CanExecute());
            viewModel.EnteredClientName = "Ann Smith";
            viewModel.AddUserCommand.Execute();
            viewModel.EnteredClientName = "Ann Smith";
            // A client already on the list cannot be added again.
            Assert.False(viewModel.AddUserCommand.CanExecute());
            viewModel.EnteredClientName = "Bob Stone";
            viewModel.AddUserCommand.Execute();
            viewModel.LoginCommand.Execute();

            // Clients are logged in together, in the order they were added.
            Assert.Equal(new[] { ann.Id, bob.Id }, loggedIn.Select(u => u.Id));
        }

        [Theory]
        [InlineData("", "Smith", "", "", "", "", "")]
        [InlineData("Ann", "Smith", "5", "12", "", "", "")]
        [InlineData("Ann", "Smith", "", "", "02", "30", "1980")]
        [InlineData("Ann", "Smith", "", "", "01", "01", "3000")]
        [InlineData("Ann", "Smith", "", "", "01", "", "1980")]
        public void ClientDetailsAreRefusedWhenAFieldIsWrong(string first, string last, string feet, string inches, string month, string day, string year)
        {
            var entered = false;
            _events.GetEvent<ClientDetailsEntered>().Subscribe(_ => entered = true);
            // The first constructor argument is null in every test.
            var viewModel = new NewClientScreenViewModel(null, _events)
            {
                FirstName = first, LastName = last, HeightFeet = feet, HeightInches = inches, DobMonth = month, DobDay = day, DobYear = year
            };

            viewModel.NextCommand.Execute();

            Assert.False(entered);
            Assert.NotEmpty(viewModel.ErrorMessage);
        }

        [Fact]
        public void ClientDetailsCarryHeightInInchesAndTheBirthDateOrNothingWhenLeftEmpty()
        {
            var details = new List<ClientDetails>();
            _events.GetEvent<ClientDetailsEntered>().Subscribe(details.Add);

            var full = new NewClientScreenViewModel(null, _events)
            {
                FirstName = " Ann ", LastName = "Smith", Gender = "F", HeightFeet = "5", HeightInches = "6", DobMonth = "02", DobDay = "29", DobYear = "1980"
            };
            full.NextCommand.Execute();
            // A client with only a name gets null height, birth date and gender.
            new NewClientScreenViewModel(null, _events) { FirstName = "Bob", LastName = "Stone" }.NextCommand.Execute();

            Assert.Equal("Ann", details[0].FirstName);
            Assert.Equal(66, details[0].Height);
            Assert.Equal(new DateTime(1980, 2, 29), details[0].BirthDate);
            Assert.Null(details[1].Height);
            Assert.Null(details[1].BirthDate);
            Assert.Null(details[1].Gender);
        }
    }
}
