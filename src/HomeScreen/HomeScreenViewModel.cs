/*
 * Backs the home screen. Each button command publishes a Prism event through the aggregator for
 * other modules to act on, and the flash bars passed in are exposed as a bindable collection. The
 * update command is enabled only once AutomaticUpdateService reports UpdateComplete. The view
 * model listens to the service's PropertyChanged to re-evaluate that, and the view must call
 * ClearListeners on unload to drop the subscription.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Galroza.Events;
using Galroza.Infrastructure.Events;
using Galroza.ViewModels;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Galroza.Services.Licensing;
using Galroza.Services.FilePaths;
using Galroza.Services.Session;
using Galroza.Services.Session.Events;
using Galroza.Updater;
using Galroza.WapMigration;
namespace Galroza.HomeScreen;

public class HomeScreenViewModel : BindableBase
{
    public HomeScreenViewModel(
        AutomaticUpdateService updateService,
        IEventAggregator eventAggregator,
        LicenseStatus licenseStatus,
        params IFlashBarViewModel[] flashBars)
    {
        UpdateService = updateService;
        LicenseStatus = licenseStatus;

        UpdateService.PropertyChanged += UpdateServiceOnPropertyChanged;

        SingleUserCommand = new DelegateCommand(() => eventAggregator.GetEvent<WantSingleUserSession>().Publish());

        MultiUserCommand = new DelegateCommand(() => eventAggregator.GetEvent<WantMultiUserSession>().Publish());

        SignupCommand = new DelegateCommand(() => eventAggregator.GetEvent<BeganNewClientSignUp>().Publish(SignupEntryPoint.LocalSignup));

        DemoCommand = new DelegateCommand(() => eventAggregator.GetEvent<EnteredDemoMode>().Publish());

        AdminCommand = new DelegateCommand(() => eventAggregator.GetEvent<EnteredAdmin>().Publish());

        // The installer path is read when the command executes, not at construction. The second
        // lambda keeps the command disabled until UpdateComplete is true, and also while
        // UpdateService is null.
        UpdateCommand = new DelegateCommand(
            () => eventAggregator.GetEvent<PerformUpdateInitiated>().Publish(UpdateService.InstallerExecutablePath),
            () => UpdateService?.UpdateComplete ?? false);

        FlashBars = new ObservableCollection<IFlashBarViewModel>(flashBars);

        if (Capabilities.IsUwp)
        {
            DesktopShortcutCreation.CreateShortcut();
        }
    }

    public ObservableCollection<IFlashBarViewModel> FlashBars { get; }

    public void ClearListeners()
    {
        UpdateService.PropertyChanged -= UpdateServiceOnPropertyChanged;
    }

    public DelegateCommand SingleUserCommand { get; set; }

    public DelegateCommand SignupCommand { get; set; }

    public DelegateCommand MultiUserCommand { get; set; }

    public DelegateCommand DemoCommand { get; set; }

    public DelegateCommand AdminCommand { get; set; }

    public void OnLoad()
    {
    }

    public DelegateCommand UpdateCommand { get; }

    public AutomaticUpdateService UpdateService { get; }

    public LicenseStatus LicenseStatus { get; }

    private void UpdateServiceOnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Any property change on the service re-queries CanExecute, not only a change to
        // UpdateComplete.
        UpdateCommand.RaiseCanExecuteChanged();
    }
}
