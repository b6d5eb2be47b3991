/*
 * Turns a controller's ButtonPressed and ButtonReleased events into Rx observables filtered to a
 * single button. Callers can then subscribe to one button's presses or releases. Each call builds
 * a new observable, which attaches its event handler only when something subscribes to it.
 */
using System;
using System.Reactive.Linq;

namespace Galroza.Services.GameController
{
    public static class ControllerEventsExtensions
    {
        public static IObservable<System.Reactive.EventPattern<GamepadButtonEventArgs>> ButtonPresses(this IControllerWrapperEvents controller, ButtonType buttonType)
        {
            // The event is found by its name string through reflection, so renaming ButtonPressed
            // on the interface fails only at runtime. Events for other buttons are dropped by the
            // Where filter.
            IObservable<System.Reactive.EventPattern<GamepadButtonEventArgs>> ButtonPresses = Observable.
                FromEventPattern<GamepadButtonEventArgs>(controller, "ButtonPressed").
                Where( evt => evt.EventArgs.Button == buttonType);

            return ButtonPresses;
        }
        public static IObservable<System.Reactive.EventPattern<GamepadButtonEventArgs>> ButtonReleases(this IControllerWrapperEvents controller, ButtonType buttonType)
        {
            // Same pattern as ButtonPresses, but for the ButtonReleased event.
            IObservable<System.Reactive.EventPattern<GamepadButtonEventArgs>> ButtonReleases = Observable.
                FromEventPattern<GamepadButtonEventArgs>(controller, "ButtonReleased").
                Where( evt => evt.EventArgs.Button == buttonType);

            return ButtonReleases;
        }
    }
}
