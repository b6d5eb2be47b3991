/*
 * Builds the export screen's commands on top of the client picker. Adding looks up the clients
 * with the entered name. Export writes the selected clients through DataExportService on the
 * worker task started by the save dialog. ExportProgressViewModel receives the progress reports
 * and is shown before the run and hidden after it.
 */
using System;
using System.Linq;
using Galroza.Data;
using Galroza.Data.Domain;
using Galroza.Events;
using Galroza.Services.DataExport;
using Galroza.Util.Wpf;
using Galroza.Util.Wpf.Extensions;
using Prism.Commands;
using Prism.Events;

namespace Galroza.ViewModels
{
    /// <summary>
    ///     Exports the exercise data of the clients picked by name to a CSV file.
    /// </summary>
    public class DataExportViewModel : ClientPickerViewModel
    {
        private readonly DataExportService _dataExportService;

        public DataExportViewModel(IEventAggregator eventAggregator, SessionWrapper sessionWrapper, DataExportService dataExportService)
            : base(sessionWrapper)
        {
            _dataExportService = dataExportService;

            BackCommand = new DelegateCommand(() => eventAggregator.GetEvent<BackFromDataExport>().Publish());
            AddUserCommand = new DelegateCommand(HandleAddUser, () => !string.IsNullOrEmpty(EnteredClientName));
            RemoveUserCommand = new DelegateCommand<User>(user =>
            {
                SelectedUsers.Remove(user);
                ExportCommand.RaiseCanExecuteChanged();
            });
            // The default file name carries the current date and 12-hour time joined by
            // underscores, so each export suggests a name that differs to the second.
            ExportCommand = new DelegateCommand(
                async () => await FileDialogUtils.ShowExportDialog(Export,
                    "user_data_" + string.Format("{0:MM_dd_yyyy}_at_{0:hh_mm_ss_tt}", DateTime.Now)),
                () => SelectedUsers.Any());

            // This is set last, after AddUserCommand exists, because the base setter raises that
            // command's CanExecuteChanged and fills the suggestion list.
            EnteredClientName = "";
        }

        public ExportProgressViewModel ExportProgressViewModel { get; } = new ExportProgressViewModel();

        public DelegateCommand BackCommand { get; }

        public DelegateCommand ExportCommand { get; }

        /// <summary>
        ///     Adds every client with the entered name.
        /// </summary>
        private void HandleAddUser()
        {
            var users = RunWrapped(dao => dao.GetUsersWithName(EnteredClientName));
            if (users == null)
            {
                return;
            }

            // Clients that are already picked are matched by Id and skipped, so adding the same
            // name twice adds nothing new.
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
            // Export runs inside Task.Run, where there is no synchronization context, so Progress
            // posts each report to the thread pool rather than to the UI thread.
            var exportProgress = new Progress<(char, int, int, int)>(ExportProgressViewModel.HandleExportProgress);
            // ToList hands the service a snapshot of SelectedUsers taken at this moment.
            _dataExportService.ExportUsers(SelectedUsers.ToList(), fileName, exportProgress);
            ActionExtensions.RunOnDispatcherAsync(() => { ExportProgressViewModel.ProgressVisible = false; }, false);
        }
    }
}
