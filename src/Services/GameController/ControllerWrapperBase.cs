/*
 * Shared base for controller inputs. Subclasses poll their hardware in CheckState and report each
 * button's current level through UpdateButtonSet, which turns levels into ButtonPressed and
 * ButtonReleased edge events. The base also holds the IsPluggedIn, NeedsComputerRestart and
 * IsNeeded flags. It raises PropertyChanged on every set of these flags, even when the value does
 * not change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Galroza.Services.GameController
{
    public abstract class ControllerWrapperBase : IControllerWrapperEvents, IControllerWrapperCheck
    {
        protected ControllerWrapperBase()
        {
            // Every button a subclass passes to UpdateButtonSet must be a key here, or the
            // dictionary indexer throws KeyNotFoundException. All buttons start released. The
            // alias names in ButtonType share these values, so they need no entries of their own.
            _buttonsPressed = new Dictionary<ButtonType, bool>
            {
                { ButtonType.MoveMotorForward, false },
                { ButtonType.MoveMotorBackward, false },
                { ButtonType.IncreaseSpeed, false },
                { ButtonType.DecreaseSpeed, false },
                { ButtonType.GoForward, false },
                { ButtonType.GoBack, false },
                { ButtonType.Home, false },
                { ButtonType.MoveToKnownPosition, false },
                { ButtonType.ThirdButton, false },
            };
        }

        public event EventHandler<GamepadButtonEventArgs> ButtonPressed;
        public event EventHandler<GamepadButtonEventArgs> ButtonReleased;

        protected void UpdateButtonSet(ButtonType buttonType, bool pressed)
        {
            // Only transitions raise events. For example, reporting pressed=true on two polls in a
            // row raises a single ButtonPressed, and reporting released for a button already
            // released raises nothing.
            if (!_buttonsPressed[buttonType] && pressed)
            {
                _buttonsPressed[buttonType] = true;
                ButtonPressed?.Invoke(this, new GamepadButtonEventArgs(buttonType));
            }
            else if (_buttonsPressed[buttonType] && !pressed)
            {
                _buttonsPressed[buttonType] = false;
                ButtonReleased?.Invoke(this, new GamepadButtonEventArgs(buttonType));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private readonly Dictionary<ButtonType, bool> _buttonsPressed;
        private bool _isPluggedIn;
        private bool _isNeeded;
        private bool _needsComputerRestart;

        public bool IsPluggedIn
        {
            get => _isPluggedIn;
            protected set
            {
                _isPluggedIn = value;
                NotifyPropertyChanged("IsPluggedIn");
            }
        }

        public bool NeedsComputerRestart
        {
            get => _needsComputerRestart;
            protected set
            {
                _needsComputerRestart = value;
                NotifyPropertyChanged("NeedsComputerRestart");
            }
        }

        public abstract Task CheckState();

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool IsNeeded
        {
            get => _isNeeded;
            // This setter is public, unlike the other two flags, so outside code decides whether
            // the controller is required.
            set
            {
                _isNeeded = value;
                NotifyPropertyChanged("IsNeeded");
            }
        }
    }
}
