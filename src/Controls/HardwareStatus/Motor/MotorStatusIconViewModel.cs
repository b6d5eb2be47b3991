/*
 * Maps the motor controller state machine's connectivity status to an icon state and a navigation
 * target for the Motor status icon. Each Status change on the state machine reruns UpdateStatus,
 * which assigns WhereToNavigateTo before Status, so the target is already current when the Status
 * change is announced. ClickCommand is enabled only while the icon is not Okay, and it only raises
 * Clicked. Two wizards are held: a general intervention wizard for unused hardware and a
 * home-finding wizard for one specific broken case.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

using Galroza.Controls.StatusIcon;
using Galroza.Infrastructure;
using Galroza.Services.ForceCell.Intervention;
using Galroza.Services.ForceCell.MotorController;

using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;

namespace Galroza.Controls.HardwareStatus.Motor
{
    public class MotorStatusIconViewModel : BindableBase, Controls.StatusIcon.IStatusIconViewModel
    {
        public string Label { get => _label; private set => SetProperty(ref _label, value); }
        public IconStatus Status { get => _status; private set => SetProperty(ref _status, value, () => (ClickCommand as DelegateCommand)?.RaiseCanExecuteChanged()); }
        public (string, NavigationParameters) WhereToNavigateTo { get; private set; }

        public ICommand ClickCommand { get; }

        public event EventHandler? Clicked;
 
        private string _label;
        private IconStatus _status;

        private MotorControllerStateMachine MotorState { get; }
        private IInterventionWizard InterventionWizard { get; }
        /// <summary>
        /// This has the same interface type as InterventionWizard, so the two are told apart only
        /// by their position in the constructor; the module passes the named "homeFinding"
        /// registration here.
        /// </summary>
        private IInterventionWizard HomeFindingWizard { get; }

        public MotorStatusIconViewModel(MotorControllerStateMachine motorState, IInterventionWizard interventionWizard, IInterventionWizard homeFindingWizard)
        {
            MotorState = motorState;
            InterventionWizard = interventionWizard;
            HomeFindingWizard = homeFindingWizard;
            Label = "Motor";
            MotorState.PropertyChanged += MotorStateOnPropertyChanged;
            ClickCommand = new DelegateCommand(() =>
            {
                Clicked?.Invoke(this, EventArgs.Empty);
            }, () =>
            {
                // Disabled while the status is Okay, so a healthy motor icon cannot be clicked.
                return Status != IconStatus.Okay;
            });
            UpdateStatus();
        }

        private void MotorStateOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change to CurrentProblem alone does not rerun UpdateStatus, even though the Broken
            // case reads it.
            if (e.PropertyName == nameof(MotorControllerStateMachine.Status))
            {
                UpdateStatus();
            }
        }

        private void UpdateStatus()
        {
            switch (MotorState.Status)
            {
                case Services.ForceCell.HardwareStates.ConnectivityStatus.Available:
                    WhereToNavigateTo = (nameof(CommunicationsStateContents), new NavigationParameters
                    {
                        { "state", MotorState }
                    });
                    Status = IconStatus.Okay;
                    break;
                case Services.ForceCell.HardwareStates.ConnectivityStatus.Broken:
                    // Example: Broken with CurrentProblem NeverHominginOrZeroing sends the user to
                    // the home-finding wizard. Broken with any other problem goes to the
                    // communications view. Both cases show Warning.
                    if (MotorState.CurrentProblem == MotorProblem.NeverHominginOrZeroing)
                    {
                        WhereToNavigateTo = (nameof(InterventionStatus), new NavigationParameters
                        {
                            { "wizard", HomeFindingWizard }
                        });
                    }
                    else
                    {
                        WhereToNavigateTo = (nameof(CommunicationsStateContents), new NavigationParameters
                        {
                            { "state", MotorState }
                        });
                    }
                    Status = IconStatus.Warning;
                    break;
                case Services.ForceCell.HardwareStates.ConnectivityStatus.Unable:
                    WhereToNavigateTo = (nameof(CommunicationsStateContents), new NavigationParameters
                    {
                        { "state", MotorState }
                    });
                    Status = IconStatus.Offline;
                    break;
                // Unused hardware uses the general intervention wizard and shows NotApplied.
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
