/*
 * Maps the load cell state machine's connectivity status to an icon state and a navigation target
 * for the Force status icon. It subscribes to the state machine's PropertyChanged, and each Status
 * change reruns UpdateStatus, which sets WhereToNavigateTo first and then Status. Setting Status
 * re-evaluates ClickCommand, which is enabled only while the icon is not Okay. Executing the
 * command only raises Clicked, so whoever handles that event decides what to do with the
 * navigation target.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

using Galroza.Controls.StatusIcon;
using Galroza.Infrastructure;
using Galroza.Services.ForceCell.Intervention;
using Galroza.Services.ForceCell.LoadCell;

using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;

namespace Galroza.Controls.HardwareStatus.Force
{
    public class ForceStatusIconViewModel : BindableBase, Controls.StatusIcon.IStatusIconViewModel
    {
        public string Label { get => _label; private set => SetProperty(ref _label, value); }
        /// <summary>
        /// SetProperty runs the callback only when the value actually changes, so the command's
        /// enabled state is refreshed only on status transitions.
        /// </summary>
        public IconStatus Status { get => _status; private set => SetProperty(ref _status, value, () => (ClickCommand as DelegateCommand)?.RaiseCanExecuteChanged()); }
        /// <summary>
        /// Pairs a navigation name with its parameters; it raises no change notification, so
        /// consumers must read it at the time they use it.
        /// </summary>
        public (string, NavigationParameters) WhereToNavigateTo { get; private set; }

        public ICommand ClickCommand { get; }

        public event EventHandler? Clicked;

        private string _label;
        private IconStatus _status;

        private Galroza.Services.ForceCell.LoadCell.LoadCellStateMachine LoadCellState { get; }
        private IInterventionWizard InterventionWizard { get; }

        public ForceStatusIconViewModel(Galroza.Services.ForceCell.LoadCell.LoadCellStateMachine loadCellState, IInterventionWizard interventionWizard)
        {
            LoadCellState = loadCellState;
            InterventionWizard = interventionWizard;
            LoadCellState.PropertyChanged += LoadCellStateOnPropertyChanged;
            Label = "Force";
            ClickCommand = new DelegateCommand(() =>
            {
                Clicked?.Invoke(this, EventArgs.Empty);
            }, () =>
            {
                return Status != IconStatus.Okay;
            });
            // Sets the initial icon state; ClickCommand is created first so that the Status
            // setter's callback can refresh it.
            UpdateStatus();
        }

        private void LoadCellStateOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to any other property of the state machine are ignored.
            if (e.PropertyName == nameof(LoadCellStateMachine.Status))
            {
                UpdateStatus();
            }
        }

        private void UpdateStatus()
        {
            // A status outside these four cases leaves the previous navigation target and icon
            // status unchanged.
            switch (LoadCellState.Status)
            {
                case Services.ForceCell.HardwareStates.ConnectivityStatus.Available:
                    // nameof yields "CommunicationsStateContents", which is the name the module
                    // registers that view under for navigation.
                    WhereToNavigateTo = (nameof(CommunicationsStateContents), new NavigationParameters
                    {
                        { "state", LoadCellState }
                    });
                    Status = IconStatus.Okay;
                    break;
                case Services.ForceCell.HardwareStates.ConnectivityStatus.Broken:
                    WhereToNavigateTo = (nameof(CommunicationsStateContents), new NavigationParameters
                    {
                        { "state", LoadCellState }
                    });
                    Status = IconStatus.Warning;
                    break;
                case Services.ForceCell.HardwareStates.ConnectivityStatus.Unable:
                    WhereToNavigateTo = (nameof(CommunicationsStateContents), new NavigationParameters
                    {
                        { "state", LoadCellState }
                    });
                    Status = IconStatus.Offline;
                    break;
                // Unused hardware points to the intervention wizard rather than the communications
                // view, and the icon shows NotApplied.
                case Services.ForceCell.HardwareStates.ConnectivityStatus.Unused:
                    WhereToNavigateTo = (nameof(InterventionStatus), new NavigationParameters
                    {
                        { "wizard", InterventionWizard }
                    });
                    Status = IconStatus.NotApplied;
                    break;
            }
        }

    }
}
