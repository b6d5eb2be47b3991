using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Events;
using Galroza.Services.DataExport;
using Galroza.Util.Wpf;
using Galroza.Util.Wpf.Extensions;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

namespace Galroza.ViewModels
{
    /// <summary>
    ///     Exports the exercise data of the clients picked by name to a CSV file.
    /// </summary>
    public class DataExportViewModel : BindableBase
    {
        private readonly DataExportService _dataExportService;
        private string _enteredClientName;
        private IList<string> _clientsWithName;

        public DataExportViewModel(IEventAggregator eventAggregator, SessionWrapper sessionWrapper, DataExportService dataExportService)
        {
            SessionWrapper = sessionWrapper;
            _dataExportService = dataExportService;

            BackCommand = new DelegateCommand(() => eventAggregator.GetEvent<BackFromDataExport>().Publish());
            AddUserCommand = new DelegateCommand(HandleAddUser, () => !string.IsNullOrEmpty(_enteredClientName));
            RemoveUserCommand = new DelegateCommand<User>(user =>
            {
                SelectedUsers.Remove(user);
                ExportCommand.RaiseCanExecuteChanged();
            });
            ExportCommand = new DelegateCommand(
                async () => await FileDialogUtils.ShowExportDialog(Export,
                    "user_data_" + string.Format("{0:MM_dd_yyyy}_at_{0:hh_mm_ss_tt}", DateTime.Now)),
                () => SelectedUsers.Any());

            EnteredClientName = "";
        }

        private SessionWrapper SessionWrapper { get; }

        public ExportProgressViewModel ExportProgressViewModel { get; } = new ExportProgressViewModel();

        public ObservableCollection<User> SelectedUsers { get; } = new ObservableCollection<User>();

        public DelegateCommand BackCommand { get; }

        public DelegateCommand AddUserCommand { get; }

        public DelegateCommand<User> RemoveUserCommand { get; }

        public DelegateCommand ExportCommand { get; }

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

        /// <summary>
        ///     Adds every client with the entered name.
        /// </summary>
        private void HandleAddUser()
        {
            var users = RunWrapped(dao => dao.GetUsersWithName(_enteredClientName));
            if (users == null)
            {
                return;
            }

            foreach (var user in users.Where(u => SelectedUsers.All(s => s.Id != u.Id)))
            {
                SelectedUsers.Add(user);
            }

            EnteredClientName = "";
            ExportCommand.RaiseCanExecuteChanged();
        }

        private void Export(string fileName)
        {
            ActionExtensions.RunOnDispatcherAsync(() => { ExportProgressViewModel.ProgressVisible = true; }, false);
            var exportProgress = new Progress<(char, int, int, int)>(ExportProgressViewModel.HandleExportProgress);
            _dataExportService.ExportUsers(SelectedUsers.ToList(), fileName, exportProgress);
            ActionExtensions.RunOnDispatcherAsync(() => { ExportProgressViewModel.ProgressVisible = false; }, false);
        }

        private T RunWrapped<T>(Func<UserDao, T> callToRun)
        {
            return SessionWrapper.RunInSession(factory =>
            {
                var dao = factory.Get<UserDao>();
                return dao.RunInTransaction(() => callToRun(dao));
            });
        }
    }
}
