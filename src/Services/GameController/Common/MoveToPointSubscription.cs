/*
 * Binds one button's hold to moving the motor to a fixed position. Each press in the stream calls
 * MoveTo, and when the button is released the completion handler soft-stops a moving motor. That
 * handler then disposes the current subscription and subscribes the same observer again. Subscribe
 * must be called after construction. Dispose completes the observer and then disposes whichever
 * subscription is current.
 */
using System;
using System.Reactive;
using Galroza.Services.ForceCell.Scx11;

namespace Galroza.Services.GameController.Common
{
    class MoveToPointSubscription : IDisposable
    {
        /// <summary>
        /// Replaced inside the completion handler, so it holds the latest subscription rather than
        /// the one made by Subscribe.
        /// </summary>
        private IDisposable _subscription;
        private readonly IObservable<EventPattern<GamepadButtonEventArgs>> _observable;
        private readonly IObserver<EventPattern<GamepadButtonEventArgs>> _observer;

        public MoveToPointSubscription(IControllerWrapperEvents controller, IMotorController motorController, ButtonType buttonType, decimal moveTo)
        {
            _observable = ButtonObservables.PushReleaseObservable(controller, buttonType);

            // OnNext starts the move on each press. The completion action handles the release.
            _observer = Observer.Create<EventPattern<GamepadButtonEventArgs>>(
                evnt => motorController.MoveTo(moveTo),
                () =>
                {
                    try
                    {
                        // The motor is stopped only when it is moving. An
                        // InvalidOperationException from either call is swallowed, so the
                        // resubscription below still runs.
                        if (motorController.IsMoving)
                        {
                            motorController.SoftStop();
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // No-op. Just ensures the complete observable is called and the subscription is removed.
                    }

                    // Resubscribe, since this action can run in a sequence or a standalone
                    _subscription.Dispose();
                    _subscription = _observable.Subscribe(_observer);
                });
        }

        public void Subscribe()
        {
            // Must run before the first release, because the completion handler disposes
            // _subscription without checking it for null.
            _subscription = _observable.Subscribe(_observer);
        }

        public void Dispose()
        {
            try
            {
                // Fire off the complete event if not handled already
                _observer?.OnCompleted();
            }
            catch (InvalidOperationException)
            {
                //no-op
            }

            // The OnCompleted call above resubscribes through the handler, so this disposes that
            // new subscription.
            _subscription?.Dispose();
        }
    }
}
