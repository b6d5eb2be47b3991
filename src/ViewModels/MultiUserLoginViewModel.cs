/*
 * Lets several clients sign in together. Adding looks up the entered name: a single match is added
 * at once. Several matches publish MultipleUsersExistWithSameName and then wait for a UserSelected
 * event through one subscription held in _selectedListener. Login publishes the picked clients,
 * and Back drops any pending subscription before leaving.
 */
using System.Linq;
using Galroza.Data;
using Galroza.Data.Domain;
using Galroza.Infrastructure.Events;
using Galroza.Services.Licensing;
using Prism.Commands;
using Prism.Events;

namespace Galroza.ViewModels
{
    /// <summary>
    ///     Signs in several clients at once: each name entered adds a client, and logging in starts a session for each.
    /// </summary>
    public class MultiUserLoginViewModel : ClientPickerViewModel
    {
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// This is non-null only while a choice among clients with the same name is pending. It is
        /// removed after one selection or on Back.
        /// </summary>
        private SubscriptionToken _selectedListener;

        public MultiUserLoginViewModel(SessionWrapper sessionWrapper, IEventAggregator eventAggregator, LicenseStatus licenseStatus)
            : base(sessionWrapper)
        {
            _eventAggregator = eventAggregator;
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

            // This is set after AddUserCommand is assigned, because the base setter refreshes that
            // command's CanExecute and the suggestions.
            EnteredClientName = "";
        }

        public LicenseStatus LicenseStatus { get; }

        public DelegateCommand LoginCommand { get; }

        public DelegateCommand BackCommand { get; }

        private void HandleAddUser()
        {
            var users = RunWrapped(dao => dao.GetUsersWithName(EnteredClientName));
            if (users == null || users.Count == 0)
            {
                return;
            }

            if (users.Count == 1)
            {
                AddUser(users[0]);
                return;
            }

            // Subscribing only when no subscription exists stops repeated adds from stacking
            // handlers that would each add a client.
            if (_selectedListener == null)
            {
                _selectedListener = _eventAggregator.GetEvent<UserSelected>().Subscribe(user =>
                {
                    // The subscription is dropped before the client is added, so it handles a
                    // single selection.
                    RemoveSelectedListener();
                    AddUser(user);
                });
            }
            _eventAggregator.GetEvent<MultipleUsersExistWithSameName>().Publish(EnteredClientName);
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
            if (string.IsNullOrEmpty(EnteredClientName))
            {
                return false;
            }

            var users = RunWrapped(dao => dao.GetUsersWithName(EnteredClientName));
            // Adding is enabled only while some client with this exact name is not yet picked.
            // With three clients named "Sam" and two of them picked, 3 > 2 allows another add.
            // Each CanExecute check runs a database query.
            return users != null && users.Count > SelectedUsers.Count(u => u.Name == EnteredClientName);
        }
    }
}
