/*
 * Logs in one client by name: typing refreshes a list of distinct names starting with the text and
 * re-queries the Login command, both reading users through a session and transaction. Login with
 * one matching user publishes that user as selected; with several it publishes the name for
 * disambiguation. Either way a one-shot UserSelected listener is armed first, which turns the
 * selection into SingleUserLoggedIn and then unsubscribes. Signup and Back only publish navigation
 * events.
 */
using System.Collections.Generic;
using System.Linq;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Infrastructure.Events;
using Galroza.Services.Licensing;
using Galroza.Services.Session;
using Galroza.Services.Session.Events;
using Galroza.Util;
using Galroza.Util.Extensions;
using Prism.Commands;
using Prism.Events;

namespace Galroza.ViewModels
{
	public class SingleUserLoginViewModel : BindableBase
	{
		private readonly IEventAggregator _eventAggregator;
		private string _enteredClientName;
		private IList<string> _clientsWithName;
		private SubscriptionToken _selectedListener;

		public SingleUserLoginViewModel(SessionWrapper sessionWrapper, IEventAggregator eventAggregator, LicenseStatus licenseStatus)
		{
			_eventAggregator = eventAggregator;
			SessionWrapper = sessionWrapper;
			LicenseStatus = licenseStatus;
			// Runs after the fields are set because it sets EnteredClientName, whose setter uses
			// LoginCommand and the session wrapper.
			InitDefaultValues();
		}

		public DelegateCommand LoginCommand { get; set; }
		public DelegateCommand SignupCommand { get; set; }
		public DelegateCommand BackCommand { get; set; }

		private SessionWrapper SessionWrapper { get; }
		public LicenseStatus LicenseStatus { get; }

		public string EnteredClientName
		{
			get { return _enteredClientName; }
			set
			{
				_enteredClientName = value;
				NotifyPropertyChanged("EnteredClientName");
				LoginCommand.RaiseCanExecuteChanged();
				// Prefix search: typing "Al" lists each distinct name starting with it; an empty
				// name gives an empty list without a store call.
				ClientsWithName = _enteredClientName.LongerThan(0) ? new List<string>(RunWrapped(dao => dao.GetUsersThatNameStartsWith(_enteredClientName).Select(u => u.Name).Distinct())) : new List<string>();
			}
		}

		public IList<string> ClientsWithName
		{
			get { return _clientsWithName; }
			set
			{
				_clientsWithName = value;
				NotifyPropertyChanged("ClientsWithName");
			}
		}

		private void InitDefaultValues()
		{
			LoginCommand = new DelegateCommand(HandleLoginClicked, CanClickLogin);
			SignupCommand = new DelegateCommand(() =>
			{
				_eventAggregator.GetEvent<BeganNewClientSignUp>()
					.Publish(SignupEntryPoint.SingleUserClientLogin);
			});
			
			BackCommand = new DelegateCommand(() =>
			{
				_eventAggregator.GetEvent<BackFromSingleUserSession>().Publish();
			});

			// Set through the property after the commands exist, because the setter raises
			// LoginCommand's CanExecute.
			EnteredClientName = "";
		}

		private void HandleLoginClicked()
		{
			IList<User> matchingUsers = RunWrapped(dao => dao.GetUsersWithName(_enteredClientName));

			// Nothing is published when the lookup finds no user, so a click on a name that no
			// longer matches does nothing.
			if (matchingUsers == null || matchingUsers.Count == 0)
			{
				return;
			}

			// Armed before publishing, so the UserSelected raised just below reaches this listener
			// and becomes SingleUserLoggedIn.
			AddSelectedListener();
			if (matchingUsers.Count == 1)
			{
				_eventAggregator.GetEvent<UserSelected>().Publish(matchingUsers[0]);
			}
			else
			{
				// With several matches the listener stays armed until some UserSelected arrives.
				_eventAggregator.GetEvent<MultipleUsersExistWithSameName>().Publish(EnteredClientName);
			}
		}

		private void AddSelectedListener()
		{
			if (_selectedListener == null)
			{
				_selectedListener = _eventAggregator
					.GetEvent<UserSelected>().Subscribe((user) =>
					{
						// Removes itself before forwarding, so later UserSelected events are not
						// turned into more logins.
						RemoveSelectedListener();
						_eventAggregator.GetEvent<SingleUserLoggedIn>().Publish(user);
					});
			}
		}

		private void RemoveSelectedListener()
		{
			if (_selectedListener != null)
			{
				_selectedListener.Dispose();
				_selectedListener = null;
			}
		}

		/// <summary>
		/// An empty name disables Login without a store query; otherwise Login is enabled only when
		/// the lookup by this name returns any user.
		/// </summary>
		private bool CanClickLogin()
		{
			if (string.IsNullOrEmpty(_enteredClientName))
			{
				return false;
			}

			IList<User> matchingUsers = RunWrapped(dao => dao.GetUsersWithName(_enteredClientName));
			return matchingUsers != null && matchingUsers.Count > 0;
		}

		/// <summary>
		/// Opens a session, gets a UserDao from its factory and runs the call inside a transaction
		/// on that dao, returning the call's result.
		/// </summary>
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
