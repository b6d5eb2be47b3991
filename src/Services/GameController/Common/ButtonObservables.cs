/*
 * Turns gamepad button events from IControllerWrapperEvents into named Rx streams, each tied to
 * one fixed button. PushReleaseObservable is the one composite stream: it covers a single
 * press-and-hold. Continue, increase speed, decrease speed and home fire on press. Back and third
 * button fire on release.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace Galroza.Services.GameController.Common
{
    public static class ButtonObservables
    {
        public static IObservable<EventPattern<GamepadButtonEventArgs>> PushReleaseObservable(
            IControllerWrapperEvents controller,
            ButtonType buttonType)
        {
            // Emits each press of the button and completes at the first release of the same
            // button, so a subscriber has to subscribe again to watch a later hold.
            return controller
                .ButtonPresses(buttonType)
                .TakeUntil(controller.ButtonReleases(buttonType));
        }

        public static IObservable<EventPattern<GamepadButtonEventArgs>> ContinuePressed(this IControllerWrapperEvents controller)
        {
            return controller.ButtonPresses(ButtonType.A);
        }

        public static IObservable<EventPattern<GamepadButtonEventArgs>> BackPressed(this IControllerWrapperEvents controller)
        {
            // Fires when B is released, not when it is pressed, unlike ContinuePressed.
            return controller.ButtonReleases(ButtonType.B);
        }

        public static IObservable<EventPattern<GamepadButtonEventArgs>> ThirdButtonPressed(IControllerWrapperEvents controller)
        {
            // Like BackPressed, this reacts to the release of Y.
            return controller.ButtonReleases(ButtonType.Y);
        }

        public static IObservable<EventPattern<GamepadButtonEventArgs>> IncreaseSpeed(IControllerWrapperEvents controller)
        {
            return controller.ButtonPresses(ButtonType.LeftShoulder);
        }

        public static IObservable<EventPattern<GamepadButtonEventArgs>> DecreaseSpeed(IControllerWrapperEvents controller)
        {
            return controller.ButtonPresses(ButtonType.RightShoulder);
        }

        public static IObservable<EventPattern<GamepadButtonEventArgs>> HomePressed(IControllerWrapperEvents controller)
        {
            return controller.ButtonPresses(ButtonType.Start);
        }
    }
}
