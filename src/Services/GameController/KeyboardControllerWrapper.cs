/*
 * Emulates the remote with the keyboard. Each CheckState samples the arrow keys, Enter, Escape and
 * Tab and passes their state to UpdateButtonSet, which raises events only on changes. IsPluggedIn
 * is never changed here, and Home and MoveToKnownPosition have no key.
 */
using System.Threading.Tasks;
using System.Windows.Input;

namespace Galroza.Services.GameController
{
    public class KeyboardControllerWrapper : ControllerWrapperBase
    {
        public override Task CheckState()
        {
            UpdateButtonSet(ButtonType.MoveMotorForward, Keyboard.IsKeyDown(Key.Up));
            UpdateButtonSet(ButtonType.MoveMotorBackward, Keyboard.IsKeyDown(Key.Down));
            UpdateButtonSet(ButtonType.IncreaseSpeed, Keyboard.IsKeyDown(Key.Right));
            UpdateButtonSet(ButtonType.DecreaseSpeed, Keyboard.IsKeyDown(Key.Left));
            UpdateButtonSet(ButtonType.GoForward, Keyboard.IsKeyDown(Key.Enter));
            UpdateButtonSet(ButtonType.GoBack, Keyboard.IsKeyDown(Key.Escape));
            UpdateButtonSet(ButtonType.ThirdButton, Keyboard.IsKeyDown(Key.Tab));
            return Task.CompletedTask;
        }
    }
}
