/*
 * Backs the admin screen. The constructor wires commands, most of which only publish a Prism
 * event, and computes visibility flags, the version line and the machine type once from
 * MachineOptions. Export-all runs inside a file-dialog callback and reports progress to
 * ExportProgressViewModel. The location name starts as a placeholder and is filled in later on the
 * dispatcher. When a motor-controller state machine is supplied, its Status changes re-evaluate
 * whether re-homing can run. Un-pairing asks for confirmation, reports through OnException, then
 * publishes a reset event.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows;
using Galroza.Config;
using Galroza.Data;
using Galroza.Events;
using Galroza.Model;
using Galroza.Services.DataExport;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Util.Extensions;
using Galroza.Util.NotifyException;
using Galroza.Util.Wpf;
using Galroza.Util.Wpf.Extensions;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using ConditionallyNotifyOptions = Galroza.Util.Extensions.ConditionallyNotifyOptions;

namespace Galroza.ViewModels
{
    public class AdminScreenViewModel : BindableBase, IExceptionHappened
    {
        /// <summary>
        /// Passed to OnException.RaiseConditionally in ConfirmUnpair; how the value 5 affects
        /// notifications is decided inside ConditionallyNotifyOptions.
        /// </summary>
        private readonly ConditionallyNotifyOptions _unpairOptions = new ConditionallyNotifyOptions(5);
        private readonly IEventAggregator _eventAggregator;
        private readonly SessionWrapper _wrapper;

        private bool _calibrationVisible;
        private bool _calibrationEnabled;
        private bool _pairAgainVisible;
        private bool _refindHomeVisible;

        [SuppressMessage("ReSharper", "VirtualMemberCallInConstructor")]
        public AdminScreenViewModel(IEventAggregator eventAggregator, MachineOptions options,
            UserDataImportExportService importExportService, DataExportService dataExportService,
            SessionWrapper wrapper, MotorControllerStateMachine mocoState, IRetrieveLocationData locationDataRetriever)
        {
            MocoState = mocoState;
            LocationDataRetriever = locationDataRetriever;
            _eventAggregator = eventAggregator;
            Options = options;
            _wrapper = wrapper;

            BackCommand = new DelegateCommand(() => _eventAggregator.GetEvent<BackFromAdminScreen>().Publish());

            ExportCommand = new DelegateCommand(() => FileDialogUtils.ShowExportDialog(importExportService.ExportUserData, "users"));
            ImportCommand = new DelegateCommand(() => FileDialogUtils.ShowImportDialog(importExportService.ImportUserData));
            GoToDataExportCommand = new DelegateCommand(() => _eventAggregator.GetEvent<ReadyForDataExportScreen>().Publish());
            ExportProgressViewModel = new ExportProgressViewModel();

            ExportAllCommand = new DelegateCommand(async () =>
            {
                // The export runs synchronously between two dispatcher posts, so the progress
                // panel is shown before ExportAll starts and hidden after it returns. Progress<T>
                // delivers each tuple to HandleExportProgress on the synchronization context
                // current when it is created, or on the thread pool if there is none.
                await FileDialogUtils.ShowExportDialog(filename =>
                {
                    ActionExtensions.RunOnDispatcherAsync(() => { ExportProgressViewModel.ProgressVisible = true; }, false);
                    var exportProgress = new Progress<(char, int, int, int)>(ExportProgressViewModel.HandleExportProgress);
                    dataExportService.ExportAll(filename, exportProgress);
                    ActionExtensions.RunOnDispatcherAsync(() => { ExportProgressViewModel.ProgressVisible = false; }, false);
                }, "all_user_data_" + string.Format("{0:MM_dd_yyyy}_at_{0:hh_mm_ss_tt}", DateTime.Now));
            });

            LoginWithClientIdCommand = new DelegateCommand(() =>
            {
                _eventAggregator.GetEvent<EnteredLoginWithClientId>().Publish();
            });

            BackupCommand = new DelegateCommand(() => _eventAggregator.GetEvent<PerformingBackup>().Publish());

            ConnectToDifferentMachineCommand = new DelegateCommand(ConfirmUnpair);

            var version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);
            SoftwareVersionLine = $"{version} ({version.AutoVersionToDate():MM/dd/yy})";

            ReleaseNotesCommand = new DelegateCommand(() => _eventAggregator.GetEvent<ShowReleaseNotes>().Publish());

            // Calibration is offered only on horizontal V2 hardware, and the re-pair button is
            // hidden only on V3.
            CalibrationVisible = Options.IsHorizontal() && Options.HardwareRevision == HardwareRevision.V2;
            // Going through the setter mirrors each change back into Options.DisableCalibration,
            // so later UI toggles land in the shared options object.
            CalibrationEnabled = !Options.DisableCalibration;
            PairAgainVisible = Options.HardwareRevision != HardwareRevision.V3;

            RefindHomeVisible = Options.MotionControllerEnabled;
            // Without a state machine, RefindHomeCommand stays null and no handler is attached.
            if (MocoState != null)
            {
                // Re-homing is allowed only while the controller reports Connected.
                // DelegateCommand does not re-check this by itself, so the subscription below
                // raises CanExecuteChanged.
                RefindHomeCommand = new DelegateCommand(() => MocoState.SeekHome(),
                    () => MocoState.Status == ConnectivityStatus.Connected);
                MocoState.PropertyChanged += MocoStateOnPropertyChanged;
            }

            // With a location id, the name shows Loading... until the continuation in
            // LoadLocationName replaces it; without one it stays Undefined.
            if (Options.HasLocationId())
            {
                LocationName = "Loading...";
                LoadLocationName();
            }
            else
            {
                LocationName = "Undefined";
            }

            MachineType = Options.MachineType.FullName();
        }

        private MotorControllerStateMachine MocoState { get; }
        private IRetrieveLocationData LocationDataRetriever { get; }

        private void LoadLocationName()
        {
            // Not awaited. The continuation runs after the retrieval completes and posts the
            // assignment to the dispatcher, so LocationName changes on the UI thread.
            LocationDataRetriever
                .RetrieveLocationDataForId(Options.LocationId)
                .AsTask()
                .ContinueWith(t => ActionExtensions.RunOnDispatcherAsync(() => LocationName = t.Result.CreateLocationDataString(), false)); 
        }

        private void MocoStateOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only Status matters. This handler is attached only when MocoState exists, which is
            // also when RefindHomeCommand is created.
            switch (e.PropertyName)
            {
                case nameof(MocoState.Status):
                    RefindHomeCommand.RaiseCanExecuteChanged();
                    break;
            }
        }

        public DelegateCommand RefindHomeCommand { get; }

        public DelegateCommand ReleaseNotesCommand { get; }

        private void ConfirmUnpair()
        {
            // Any answer other than Yes leaves the pairing untouched.
            if (MessageBox.Show(
                    "Are you sure you want to do this?\n\nThere are only two reasons you want to do this:\n\n1) You're attaching this tablet to a different GALROZA machine OR\n2) There were two GALROZA machines in the room when this was set up and this tablet paired to the wrong machine.\n\nIf you're in a room with multiple GALROZA machines on, this can actually make things *worse* because you could pair to the wrong one.",
                    "Confirm Un-pairing", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }

            // The report is built through a factory delegate and filtered by _unpairOptions. The
            // reset event below is published whether or not a notification went out.
            OnException.RaiseConditionally(this,
                () => new NotifyExceptionEventArgs("User chose to un-pair the GALROZA hardware from the gears screen",
                    new Exception("User was warned of the consequences and did it anyway.")), _unpairOptions);

            _eventAggregator.GetEvent<ResettingRememberedMachine>().Publish();
        }

        public DelegateCommand ExportAllCommand { get; }

        public DelegateCommand BackCommand { get; }

        public DelegateCommand ExportCommand { get; }

        public DelegateCommand ImportCommand { get; }

        public bool HasClientIdPeople => NumClientIdPeople > 0;

        /// <summary>
        /// Every read opens a session through the wrapper and runs
        /// UserDao.CountUsersWithClientIdOnly. HasClientIdPeople repeats that query, and no
        /// PropertyChanged is raised for either property.
        /// </summary>
        public int NumClientIdPeople => _wrapper.RunInSession(f => f.Get<Data.Dao.UserDao>().CountUsersWithClientIdOnly());

        public DelegateCommand GoToDataExportCommand { get; }

        public DelegateCommand BackupCommand { get; }

        public DelegateCommand ConnectToDifferentMachineCommand { get; }

        public DelegateCommand LoginWithClientIdCommand { get; }

        public string SoftwareVersionLine { get; }

        public bool CalibrationVisible
        {
            get => _calibrationVisible;
            set => SetProperty(ref _calibrationVisible, value);
        }

        public bool CalibrationEnabled
        {
            get => _calibrationEnabled;
            // Prism runs the callback only when the value actually changes; it writes the inverse
            // into the shared MachineOptions.
            set => SetProperty(ref _calibrationEnabled, value, () => { Options.DisableCalibration = !value; });
        }

        public bool PairAgainVisible
        {
            get => _pairAgainVisible;
            set => SetProperty(ref _pairAgainVisible, value);
        }

        public bool RefindHomeVisible
        {
            get => _refindHomeVisible;
            set => SetProperty(ref _refindHomeVisible, value);
        }

        private string _locationName = "";

        public string LocationName
        {
            get => _locationName;
            set => SetProperty(ref _locationName, value);
        }

        private string _machineType = "";

        public string MachineType
        {
            get => _machineType;
            set => SetProperty(ref _machineType, value);
        }

        public ExportProgressViewModel ExportProgressViewModel { get; }

        public MachineOptions Options { get; }

        public event EventHandler<NotifyExceptionEventArgs> OnException;
    }
}
