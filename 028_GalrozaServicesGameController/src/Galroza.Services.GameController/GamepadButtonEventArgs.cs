using System;

namespace Galroza.Services.GameController
{
    public enum ButtonType
    {
        MoveMotorForward,
        MoveMotorBackward,
        IncreaseSpeed,
        DecreaseSpeed,
        GoForward,
        GoBack,
        Home,
        MoveToKnownPosition,
        ThirdButton
    }

    public class GamepadButtonEventArgs : EventArgs
    {
        public GamepadButtonEventArgs(ButtonType button)
        {
            Button = button;
        }

        public ButtonType Button { get; }
    }
}
