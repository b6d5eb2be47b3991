/*
 * Turns the motor controller state machine's connectivity and e-stop status into a status icon: a
 * fixed label, an IconStatus, and a navigation target made of a view name and a "state" parameter.
 * Every PropertyChanged raised by the state machine reruns UpdateStatus, which checks connectivity
 * before the e-stop status. The click command is enabled only while the status is not Available;
 * executing it raises Clicked.
 */
using Galroza.Controls.StatusIcon;
using Galroza.Infrastructure;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Windows.Input;

namespace Galroza.Controls.HardwareStatus.Estop
{
    /// <summary>
    /// Shows the emergency-stop and connection status of the motor controller.
    /// </summary>
    public class EstopStatusIconViewModel : BindableBase, IStatusIconViewModel
    {
        #region Private fields

        private string _label;
        private IconStatus _status;

        #endregion Private fields

        #region Private Properties

        private MotorControllerStateMachine MotorState { get; }

        #endregion Private Properties

        #region Constructor

        public EstopStatusIconViewModel(MotorControllerStateMachine motorState)
        {
            Label = "E-STOP";

            MotorState = motorState;
            // Any property change on the state machine triggers a full recomputation, whichever
            // property changed.
            MotorState.PropertyChanged += (sender, args) =>
            {
                UpdateStatus();
            };

            // ClickCommand must be assigned before the first UpdateStatus call, because the Status
            // setter casts it to DelegateCommand to refresh CanExecute.
            ClickCommand =
                new DelegateCommand(() => Clicked?.Invoke(this, EventArgs.Empty),
                    () => Status!= IconStatus.Available);

            // Sets the icon from the current state, since no change event may arrive for some
            // time.
            UpdateStatus();
        }

        #endregion Constructor

        #region Private Methods

        /// <summary>
        /// Connectivity is checked first, so a connection problem wins over any e-stop status. If
        /// no branch matches, for example another connectivity status with an unmatched e-stop
        /// status, the previous Status and WhereToNavigateTo are kept.
        /// </summary>
        private void UpdateStatus()
        {
            // Connecting :=
            if ( MotorState.Status == ConnectivityStatus.Uninitialized )
            {

                // Sanity check: Connecting again mode. Happens if the connection status is set to idle but the
                // device driver is still initialized, meaning we're connecting after a disconnect.

                var state = (MotorState.Device?.IsInitialized == true) ?
                    EstopStates.MotorConnectingAgain : EstopStates.MotorConnecting;
                // The driver's IsInitialized flag picks the variant. Initialized gives
                // MotorConnectingAgain with Caution. Not initialized or no device gives
                // MotorConnecting with InProgress.
                var status = (MotorState.Device?.IsInitialized == true) ?
                    IconStatus.Caution : IconStatus.InProgress;

                WhereToNavigateTo = (
                    "CommunicationsStateContents",
                    new NavigationParameters { {"state", state }
                    });
                Status = status;
            }
            // Connection issues :=
            else if ( MotorState.Status == ConnectivityStatus.ConnectError )
            {
                // Sanity check: Device connection erred. This can happen if the device has been connected in the
                // Arduino IDE, but the driver has also been initialized. In this case the connection will still fail
                // as the USB device will be busy.
                var state = (MotorState.Device?.IsInitialized == true) ?
                        EstopStates.MotorConnectionErrorButInitialized :
                        EstopStates.MotorConnectionError;
                // As above: initialized gives MotorConnectionErrorButInitialized with Caution,
                // otherwise MotorConnectionError with InProgress.
                var status = (MotorState.Device?.IsInitialized == true) ?
                    IconStatus.Caution : IconStatus.InProgress;

                WhereToNavigateTo = (
                    "CommunicationsStateContents",
                    new NavigationParameters { {"state", state }
                    });
                Status = status;
            }
            // E-Stop states :=
            else if (MotorState.EstopStatus == EstopStatus.GoodToGo)
            {
                WhereToNavigateTo = ("CommunicationsStateContents", 
                    new NavigationParameters { { "state", EstopStates.GoodToGo } });

                // Available disables the click command through the Status setter.
                Status = IconStatus.Available;
            }
            else if (MotorState.EstopStatus is EstopStatus.Deactivated or EstopStatus.Locked)
            {
                WhereToNavigateTo = (
                    "CommunicationsStateContents", 
                    new NavigationParameters { { "state", MotorState } });

                Status = IconStatus.Unavailable;
            }
        }

        #endregion Private Methods

        #region Public Properties

        public string Label
        {
            get => _label;
            private set => SetProperty(ref _label, value);
        }

        public IconStatus Status
        {
            get => _status;
            // SetProperty runs the callback only when the value actually changes, so
            // CanExecuteChanged fires once per real status change.
            private set => SetProperty(ref _status,
                value, 
                () => ((DelegateCommand) ClickCommand).RaiseCanExecuteChanged());
        }

        /// <summary>
        /// Plain auto-property with no change notification, so bindings are not told when it is
        /// replaced.
        /// </summary>
        public (string, NavigationParameters) WhereToNavigateTo { get; private set; }

        public ICommand ClickCommand { get; }

        #endregion Public Properties

        #region Public Events

        /// <summary>
        /// Raised only by ClickCommand, which cannot execute while Status is Available.
        /// </summary>
        public event EventHandler Clicked;

        #endregion Public Events
    }
}
