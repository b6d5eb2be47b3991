/*
 * Defines the nine logical buttons that controller wrappers report, plus aliases that map physical
 * gamepad and direction names onto them. Also defines the event args that carry one button.
 */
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
        ThirdButton,
        /// <summary>
        /// Aliases share underlying values: Up, Forward and Right all equal MoveMotorForward, so a
        /// filter on any of them matches the same events. ToString on such a value may return any
        /// of the matching names.
        /// </summary>
        A = GoForward,
        B = GoBack,
        Y = ThirdButton,
        LeftShoulder = IncreaseSpeed,
        RightShoulder = DecreaseSpeed,
        Start = Home,
        Up = MoveMotorForward,
        Down = MoveMotorBackward,
        Forward = MoveMotorForward,
        Back = MoveMotorBackward,
        Right = MoveMotorForward,
        Left = MoveMotorBackward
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
