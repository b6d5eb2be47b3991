using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Infrastructure.Events;
using Galroza.Services.Licensing;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

namespace Galroza.ViewModels
{
    /// <summary>
    ///     Signs in several clients at once: each name entered adds a client, and logging in starts a session for each.
    /// </summary>
    public class MultiUserLoginViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private string _enteredClientName;
        private IList<string> _clientsWithName;
        private SubscriptionToken _selectedListener;

        public MultiUserLoginViewModel(SessionWrapper sessionWrapper, IEventAggregator eventAggregator, LicenseStatus licenseStatus)
        {
            _eventAggregator = eventAggregator;
            SessionWrapper = sessionWrapper;
            LicenseStatus = licenseStatus;

            AddUserCommand = new DelegateCommand(HandleAddUser, CanAddUser);
            RemoveUserCommand = new DelegateCommand<User>(user =>
            {
                SelectedUsers.Remove(user);
                LoginCommand.RaiseCanExecuteChanged();
            });
            LoginCommand = new DelegateCommand(
                () => _eventAggregator.GetEvent<MultipleUsersLoggedIn>().Publish(SelectedUsers.ToList()),
                () => SelectedUsers.Any());
            BackCommand = new DelegateCommand(() =>
            {
                RemoveSelectedListener();
                _eventAggregator.GetEvent<BackFromMultiUserSession>().Publish();
            });

            EnteredClientName = "";
        }

        private SessionWrapper SessionWrapper { get; }

        public LicenseStatus LicenseStatus { get; }

        public ObservableCollection<User> SelectedUsers { get; } = new ObservableCollection<User>();

        public DelegateCommand AddUserCommand { get; }

        public DelegateCommand<User> RemoveUserCommand { get; }

        public DelegateCommand LoginCommand { get; }

        public DelegateCommand BackCommand { get; }

        public string EnteredClientName
        {
            get => _enteredClientName;
            set
            {
                _enteredClientName = value;
                RaisePropertyChanged();
                AddUserCommand.RaiseCanExecuteChanged();
                ClientsWithName = !string.IsNullOrEmpty(_enteredClientName)
                    ? new List<string>(RunWrapped(dao => dao.GetUsersThatNameStartsWith(_enteredClientName).Select(u => u.Name).Distinct()))
                    : new List<string>();
            }
        }

        public IList<string> ClientsWithName
        {
            get => _clientsWithName;
            set => SetProperty(ref _clientsWithName, value);
        }

        private void HandleAddUser()
        {
            var users = RunWrapped(dao => dao.GetUsersWithName(_enteredClientName));
            if (users == null || users.Count == 0)
            {
                return;
            }

            if (users.Count == 1)
            {
                AddUser(users[0]);
                return;
            }

            if (_selectedListener == null)
            {
                _selectedListener = _eventAggregator.GetEvent<UserSelected>().Subscribe(user =>
                {
                    RemoveSelectedListener();
                    AddUser(user);
                });
            }
            _eventAggregator.GetEvent<MultipleUsersExistWithSameName>().Publish(_enteredClientName);
        }

        private void AddUser(User user)
        {
            if (SelectedUsers.All(u => u.Id != user.Id))
            {
                SelectedUsers.Add(user);
            }

            EnteredClientName = "";
            LoginCommand.RaiseCanExecuteChanged();
        }

        private void RemoveSelectedListener()
        {
            _selectedListener?.Dispose();
            _selectedListener = null;
        }

        private bool CanAddUser()
        {
            if (string.IsNullOrEmpty(_enteredClientName))
            {
                return false;
            }

            var users = RunWrapped(dao => dao.GetUsersWithName(_enteredClientName));
            return users != null && users.Count > SelectedUsers.Count(u => u.Name == _enteredClientName);
        }

        private T RunWrapped<T>(System.Func<UserDao, T> callToRun)
        {
            return SessionWrapper.RunInSession(factory =>
            {
                var dao = factory.Get<UserDao>();
                return dao.RunInTransaction(() => callToRun(dao));
            });
        }
    }
}
