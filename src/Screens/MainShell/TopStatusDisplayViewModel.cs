/*
 * Backs the top status bar by holding the status icon view models and a session display view
 * model. The constructor takes the hardware status view model as the converged status and builds
 * the SessionDisplayViewModel from the given session manager and event aggregator.
 */
using Galroza.Controls.AddUser;
using Galroza.Controls.ChooseUser;
using Galroza.Controls.HardwareStatus;
using Galroza.Controls.StatusIcon;
using Galroza.Services.Session;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

namespace Galroza.Screens.MainShell
{
    public class TopStatusDisplayViewModel : BindableBase
    {
        private StatusIconViewModelBase _convergedStatusViewModel;
        private SessionDisplayViewModel _sessionDisplayViewModel;
        private StatusIconViewModelBase _cloudStatusViewModel;

        public TopStatusDisplayViewModel(StatusIconViewModelBase hardwareStatusViewModel,
                                         SessionManager sessionManager,
                                         IEventAggregator eventAggregator)
        {
            // Private setter, so only this class can replace the converged status after
            // construction.
            ConvergedStatusViewModel = hardwareStatusViewModel;

            SessionDisplayViewModel = new SessionDisplayViewModel(sessionManager, eventAggregator);
        }

        public StatusIconViewModelBase ConvergedStatusViewModel
        {
            get => _convergedStatusViewModel;
            private set => SetProperty(ref _convergedStatusViewModel, value);
        }

        public SessionDisplayViewModel SessionDisplayViewModel
        {
            get => _sessionDisplayViewModel;
            set => SetProperty(ref _sessionDisplayViewModel, value);
        }

        /// <summary>
        /// Not set in the constructor, so it stays null until a caller assigns it.
        /// </summary>
        public StatusIconViewModelBase CloudStatusViewModel
        {
            get => _cloudStatusViewModel;
            set => SetProperty(ref _cloudStatusViewModel, value);
        }
    }
}
