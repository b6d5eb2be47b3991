/*
 * Binds game-controller buttons to motor moves between the current start and end positions, but
 * only while the handler is enabled and a device and both positions are set. Changes to Enabled,
 * to the state machine's Device or to either position all go through UpdateBindings, which drops
 * every button subscription and either rebuilds them or leaves them off. The controller's IsNeeded
 * flag follows that outcome. Dispose removes the subscriptions and detaches from both change
 * sources.
 */
using System;
using System.ComponentModel;
using Galroza.Data.Domain;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.GameController;
using Galroza.Services.GameController.Common;

namespace Galroza.Screens.ExerciseScreen.ViewModel
{
    public class GameControllerHandler : IDisposable, INotifyPropertyChanged
    {
        readonly IMotorControllerState _mcStateMachine;
        readonly IControllerWrapperEvents _controller;
        readonly IStartEndPosition _values;
        private bool _enabled;
        private IDisposable _moveForwardSubscription;
        private IDisposable _moveBackwardSubscription;
        private IDisposable _increaseSpeedSubscription;
        private IDisposable _decreaseSpeedSubscription;
        private IDisposable _homePressedSubscription;

        /// <summary>
        /// The constructor calls UpdateBindings once; with Enabled still false at that point, this
        /// only sets IsNeeded to false.
        /// </summary>
        public GameControllerHandler(IMotorControllerState mcStateMachine, IControllerWrapperEvents controller, IStartEndPosition values)
        {
            _mcStateMachine = mcStateMachine;
            _mcStateMachine.PropertyChanged += McStateMachinePropertyChanged;
            _controller = controller;
            _values = values;
            _values.PropertyChanged += ValuesPropertyChanged;
            UpdateBindings();
        }

        /// <summary>
        /// Position changes rebuild the bindings because the button targets are read from the
        /// positions only when bindings are set up.
        /// </summary>
        private void ValuesPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IStartEndPosition.StartPosition):
                case nameof(IStartEndPosition.EndPosition):
                    UpdateBindings();
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// A new Device needs new bindings because each subscription is created against the device
        /// instance current at setup.
        /// </summary>
        private void McStateMachinePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IMotorControllerState.Device):
                    UpdateBindings();
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Every input must be present before any binding is made, because SetUpBindings reads the
        /// device and the position values directly.
        /// </summary>
        private void UpdateBindings()
        {
            if (Enabled && _mcStateMachine.Device != null 
                       && _values.StartPosition != null 
                       && _values.EndPosition != null)
            {
                // The old subscriptions are disposed first so that a rebuild replaces them rather
                // than adding a second set on top.
                TearDownBindings();

                SetUpBindings();

                _controller.IsNeeded = true;
            }
            else
            {
                TearDownBindings();
                _controller.IsNeeded = false;
            }

        }

        private void TearDownBindings()
        {
            _moveForwardSubscription?.Dispose();
            _moveBackwardSubscription?.Dispose();
            _increaseSpeedSubscription?.Dispose();
            _decreaseSpeedSubscription?.Dispose();
            _homePressedSubscription?.Dispose();
        }

        /// <summary>
        /// The Value reads are guarded by UpdateBindings, which calls this only when both positions
        /// are non-null.
        /// </summary>
        private void SetUpBindings()
        {
            var start = _values.StartPosition.Value;
            var end = _values.EndPosition.Value;
            // Left always targets the larger position and Right the smaller: with start 80 and end
            // 20 Left moves to 80 and Right to 20, and with start 20 and end 80 Left still moves
            // to 80.
            if (start > end)
            {
                _moveForwardSubscription = CommonButtonCases.MoveToPointViaButton(_controller, _mcStateMachine.Device, ButtonType.Left, start);
                _moveBackwardSubscription = CommonButtonCases.MoveToPointViaButton(_controller, _mcStateMachine.Device, ButtonType.Right, end);
            }
            else
            {
                _moveForwardSubscription = CommonButtonCases.MoveToPointViaButton(_controller, _mcStateMachine.Device, ButtonType.Left, end);
                _moveBackwardSubscription = CommonButtonCases.MoveToPointViaButton(_controller, _mcStateMachine.Device, ButtonType.Right, start);
            }

            _increaseSpeedSubscription = CommonButtonCases.IncreaseSpeed(_controller, _mcStateMachine.Device);
            _decreaseSpeedSubscription = CommonButtonCases.DecreaseSpeed(_controller, _mcStateMachine.Device);
            _homePressedSubscription = CommonButtonCases.HomePressed(_controller, _mcStateMachine.Device);
        }

        public bool Enabled
        {
            get => _enabled;
            // Every assignment notifies and re-evaluates the bindings, even when the value has not
            // changed.
            set
            {
                _enabled = value;
                NotifyPropertyChanged(nameof(Enabled));
                UpdateBindings();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The event handlers are detached so the state machine and position sources no longer call
        /// back into this instance.
        /// </summary>
        public void Dispose()
        {
            TearDownBindings();
            _controller.IsNeeded = false;
            _values.PropertyChanged -= ValuesPropertyChanged;
            _mcStateMachine.PropertyChanged -= McStateMachinePropertyChanged;
        }
    }
}
