/*
 * Contract for a controller's observable side: button edge events, plus connection flags whose
 * changes are announced through INotifyPropertyChanged. IsNeeded can also be set from outside.
 */
using System;
using System.ComponentModel;

namespace Galroza.Services.GameController
{
    public interface IControllerWrapperEvents : INotifyPropertyChanged
    {
        event EventHandler<GamepadButtonEventArgs> ButtonPressed;
        event EventHandler<GamepadButtonEventArgs> ButtonReleased;
        
        bool IsPluggedIn { get; }
        
        bool NeedsComputerRestart { get; }

        bool IsNeeded { get; set; }
    }
}
