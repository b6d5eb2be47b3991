/*
 * Base class for screens that build a list of clients by name. Setting EnteredClientName queries
 * the database through RunWrapped and replaces the suggestion list. Subclasses must assign
 * AddUserCommand before the name is first set, because the setter calls it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Prism.Commands;
using Prism.Mvvm;

namespace Galroza.ViewModels
{
    /// <summary>
    ///     Picks clients by name: the name being entered offers the client names that start with it, and the clients
    ///     added are kept in <see cref="SelectedUsers"/>.
    /// </summary>
    public abstract class ClientPickerViewModel : BindableBase
    {
        private string _enteredClientName;
        private IList<string> _clientsWithName;

        protected ClientPickerViewModel(SessionWrapper sessionWrapper)
        {
            SessionWrapper = sessionWrapper;
        }

        private SessionWrapper SessionWrapper { get; }

        public ObservableCollection<User> SelectedUsers { get; } = new ObservableCollection<User>();

        public DelegateCommand AddUserCommand { get; protected set; }

        public DelegateCommand<User> RemoveUserCommand { get; protected set; }

        public string EnteredClientName
        {
            get => _enteredClientName;
            set
            {
                _enteredClientName = value;
                RaisePropertyChanged();
                AddUserCommand.RaiseCanExecuteChanged();
                // A new list replaces the old one rather than being edited, so SetProperty always
                // sees a new value and notifies the bound views. Distinct drops a name that is
                // shared by several clients, so it is offered once.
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

        protected T RunWrapped<T>(Func<UserDao, T> callToRun)
        {
            // Opens a session, gets a UserDao from it and runs the call inside a transaction; the
            // call's result is passed back out through both wrappers.
            return SessionWrapper.RunInSession(factory =>
            {
                var dao = factory.Get<UserDao>();
                return dao.RunInTransaction(() => callToRun(dao));
            });
        }
    }
}
