/*
 * Backs the add-user panel. As a client name is typed, it lists the distinct names of users whose
 * names start with it. Adding either publishes the single matching user or reports that several
 * users share the name. A temporary UserSelected subscription links an add request to publishing
 * AddSessionFromUser. Cancel or a handled selection removes that subscription. Every database
 * lookup goes through RunWrapped, which runs it in a session and transaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Commands;
using Prism.Events;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Infrastructure.Events;
using Galroza.Services.Licensing;
using Galroza.Services.Session;
using Galroza.Util;
using Galroza.Util.Extensions;

namespace Galroza.Controls.AddUser
{
  public class AddUserViewModel : BindableBase
  {
    private readonly IEventAggregator _eventAggregator;
    private readonly ObservableCollection<Session> _sessions;
    private string _enteredClientName;
    private IList<string> _clientsWithName;
    /// <summary>
    /// Non-null only while an add request is waiting for a UserSelected event; it guards against
    /// subscribing twice.
    /// </summary>
    private SubscriptionToken _selectedListener;

    public DelegateCommand AddUserCommand { get; set; }
    public DelegateCommand CancelCommand { get; set; }

    public AddUserViewModel(SessionWrapper sessionWrapper, IEventAggregator eventAggregator, LicenseStatus licenseStatus,
      ObservableCollection<Session> sessions)
    {
      _eventAggregator = eventAggregator;
      _sessions = sessions;
      SessionWrapper = sessionWrapper;
      LicenseStatus = licenseStatus;
      InitDefaultValues();
    }

    private SessionWrapper SessionWrapper { get; }

    public LicenseStatus LicenseStatus { get; }

    public string EnteredClientName
    {
      get => _enteredClientName;
      set
      {
        _enteredClientName = value;
        NotifyPropertyChanged(nameof(EnteredClientName));
        // The command's enabled state depends on the name, so WPF must re-query CanAddUser after
        // every change.
        AddUserCommand.RaiseCanExecuteChanged();

        ClientsWithName = _enteredClientName.LongerThan(0)
          ? new List<string>(RunWrapped(dao => dao.GetUsersThatNameStartsWith(_enteredClientName).Select(u => u.Name).Distinct()))
          : new List<string>();
      }
    }

    public IList<string> ClientsWithName
    {
      get => _clientsWithName;
      set
      {
        _clientsWithName = value;
        NotifyPropertyChanged(nameof(ClientsWithName));
      }
    }

    private void InitDefaultValues()
    {
      AddUserCommand = new DelegateCommand(HandleAddUser, CanAddUser);
      CancelCommand = new DelegateCommand(() =>
      {
        RemoveSelectedListener();
        EnteredClientName = "";
        _eventAggregator.GetEvent<CanceledAddUser>().Publish();
      });
      // Runs after AddUserCommand is created, because the setter calls RaiseCanExecuteChanged on
      // it; it also starts ClientsWithName as an empty list.
      EnteredClientName = "";
    }

    private void HandleAddUser()
    {
      // Subscribes before publishing, so with Prism's default synchronous delivery the
      // UserSelected published below reaches HandleUserSelected. On the early returns, the
      // listener stays subscribed until cancel or a selection.
      AddSelectedListener();

      IList<User> users = RunWrapped(dao => dao.GetUsersWithName(_enteredClientName));
      if (users == null || users.Count == 0)
      {
        return;
      }
      if (users.Count == 1)
      {
        // A client with this name already has a session, so nothing is published.
        if (_sessions.Any(s => s.ClientName == _enteredClientName))
        {
          return;
        }

        _eventAggregator.GetEvent<UserSelected>().Publish(users[0]);
      }
      else
      {
        // The listener stays subscribed, so a UserSelected published later for the chosen user is
        // still handled.
        _eventAggregator.GetEvent<MultipleUsersExistWithSameName>().Publish(EnteredClientName);
      }
    }

    private void AddSelectedListener()
    {
      if (_selectedListener == null)
      {
        _selectedListener = _eventAggregator.GetEvent<UserSelected>().Subscribe(HandleUserSelected);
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

    private void HandleUserSelected(User user)
    {
      RemoveSelectedListener();
      EnteredClientName = "";
      _eventAggregator.GetEvent<AddSessionFromUser>().Publish(user);
    }

    private bool CanAddUser()
    {
      if (string.IsNullOrEmpty(_enteredClientName))
      {
        return false;
      }
      IList<User> users = RunWrapped(dao => dao.GetUsersWithName(_enteredClientName));

      // Enabled only while users with this exact name outnumber the sessions opened for it. For
      // example, two users named "Ana" and one "Ana" session gives 2 > 1, so true; with a second
      // session it becomes false.
      return users != null && users.Count > 0 && users.Count > _sessions.Count(s => s.ClientName == _enteredClientName);
    }

    private T RunWrapped<T>(Func<UserDao, T> callToRun)
    {
      return SessionWrapper.RunInSession(factory =>
      {
        UserDao userDao = factory.Get<UserDao>();
        // Each call opens its own session and transaction, and the result is returned from inside
        // them.
        return userDao.RunInTransaction(() => callToRun(userDao));
      });
    }
  }
}
