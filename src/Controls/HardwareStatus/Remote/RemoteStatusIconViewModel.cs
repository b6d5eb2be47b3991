/*
 * Turns the game controller wrapper's flags into an icon state and a navigation target for the
 * Remote status icon. Any property change on the controller reruns UpdateStatus, which checks
 * NeedsComputerRestart first and then whether the controller is needed and plugged in. Warning
 * cases lead to the remote wizard. All other cases lead to the communications view with a new
 * ControllerStatusState.
 */
using Galroza.Controls.StatusIcon;
using Galroza.Infrastructure;
using Galroza.Services.ForceCell.Intervention;
using Galroza.Services.GameController;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Windows.Input;

namespace Galroza.Controls.HardwareStatus.Remote
{
    public class RemoteStatusIconViewModel : BindableBase, IStatusIconViewModel
    {
        public string Label { get => _label; private set => SetProperty(ref _label, value); }
        public IconStatus Status { get => _status; private set => SetProperty(ref _status, value, () => (ClickCommand as global::Prism.Commands.DelegateCommand)?.RaiseCanExecuteChanged()); }
        public (string, NavigationParameters) WhereToNavigateTo { get; private set; }

        public ICommand ClickCommand { get; }

        public event EventHandler? Clicked;

        private string _label;
        private IconStatus _status;

        private IControllerWrapperEvents Controller { get; }
        private IInterventionWizard RemoteWizard { get; }

        public RemoteStatusIconViewModel(IControllerWrapperEvents controller, IInterventionWizard remoteWizard)
        {
            Controller = controller;
            RemoteWizard = remoteWizard;
            // Unlike the force and motor view models, there is no property-name filter here, so
            // every change on the controller recomputes the status.
            Controller.PropertyChanged += (s, e) => UpdateStatus();
            Label = "Remote";
            WhereToNavigateTo = (nameof(CommunicationsStateContents), new NavigationParameters
            {
                { "state", new ControllerStatusState(controller) }
            });
            ClickCommand = new global::Prism.Commands.DelegateCommand(() =>
            {
                Clicked?.Invoke(this, EventArgs.Empty);
            }, () =>
            {
                return Status != IconStatus.Okay;
            });

            UpdateStatus();
        }

        void UpdateStatus()
        {
            // A pending restart overrides every other flag.
            if (Controller.NeedsComputerRestart)
            {
                WarningState();
                return;
            }

            // Worked cases: needed and plugged in gives Okay; needed but unplugged gives Warning;
            // not needed gives Okay if plugged in and Disconnected otherwise.
            if (Controller.IsNeeded)
            {
                if (Controller.IsPluggedIn)
                {
                    // Status is assigned before WhereToNavigateTo in this method, so a handler
                    // reacting to the Status change still sees the previous target.
                    Status = IconStatus.Okay;
                    WhereToNavigateTo = (nameof(CommunicationsStateContents), new NavigationParameters
                        {
                            { "state", new ControllerStatusState(Controller) }
                        });
                }
                else
                {
                    WarningState();
                }
            }
            else
            {
                Status = Controller.IsPluggedIn ? IconStatus.Okay : IconStatus.Disconnected;
                WhereToNavigateTo = (nameof(CommunicationsStateContents), new NavigationParameters
                    {
                        { "state", new ControllerStatusState(Controller) }
                    });
            }

            // Shared by the restart case and the needed-but-unplugged case; it sends the user to
            // the remote wizard.
            void WarningState()
            {
                Status = IconStatus.Warning;
                WhereToNavigateTo = (nameof(InterventionStatus), new NavigationParameters
                {
                    { "wizard", RemoteWizard }
                });
            }
        }

    }
}
