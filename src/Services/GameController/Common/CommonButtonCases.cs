/*
 * Wires button streams to motor actions and returns the IDisposable from Subscribe, so disposing
 * it stops the reaction. The two speed buttons move the speed by ten points, clamp it to 10–100%
 * and cut it down to a multiple of ten. Both swallow InvalidOperationException from the motor.
 * Start shows a message box. MoveToPointViaButton hands a button hold to MoveToPointSubscription,
 * which drives the motor to a fixed position.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using Galroza.Model;
using Galroza.Services.ForceCell.Scx11;

namespace Galroza.Services.GameController.Common
{
    public static class CommonButtonCases
    {
        /// <summary>
        /// Each RightShoulder press lowers the speed by one step, and the optional action runs
        /// afterwards.
        /// </summary>
        public static IDisposable DecreaseSpeed(this IControllerWrapperEvents controller, IMotorController motorController, Action action = null)
        {
            return ButtonObservables.DecreaseSpeed(controller)
                .Do(evt =>
                {
                    // At or below 10% a press does nothing, so this button never takes the speed
                    // under the 10% floor.
                    if (motorController.Speed.Percentage > 10m)
                    {
                        try
                        {
                            // Example: at 37% this gives max(27, 10) = 27, which the truncation
                            // below makes 20. At 15% it gives max(5, 10) = 10.
                            decimal target = Math.Max(motorController.Speed.Percentage - 10m, 10m);

                            if (target%10 != 0)
                            {
                                // This will drop any parts that are smaller than the tens place. ie 37% becomes 30%
                                target = target - (target % 10);
                            }

                            var speed = MovementSpeed.FromPercentage(target, motorController.MaxInchesPerSecond);
                            motorController.SetSpeed(speed);
                            // Runs only when SetSpeed returns without throwing. It is skipped at
                            // the floor and when the change fails.
                            action?.Invoke();
                        }
                        catch (InvalidOperationException)
                        {
                            // Not all motor controllers support changing speed
                        }
                    }
                }).Subscribe();
        }

        public static IDisposable IncreaseSpeed(this IControllerWrapperEvents controller, IMotorController motorController, Action action = null)
        {
            return ButtonObservables.IncreaseSpeed(controller)
                .Do(evt =>
                {
                    // At or above 100% a press does nothing.
                    if (motorController.Speed.Percentage < 100m)
                    {
                        try
                        {
                            // Example: at 95% this gives min(105, 100) = 100. At 37% it gives 47,
                            // which the truncation below makes 40.
                            decimal target = Math.Min(motorController.Speed.Percentage + 10m, 100m);

                            if (target % 10 != 0)
                            {
                                // This will drop any parts that are smaller than the tens place. ie 37% becomes 30%
                                target = target - (target % 10);
                            }

                            var speed = MovementSpeed.FromPercentage(target, motorController.MaxInchesPerSecond);

                            motorController.SetSpeed(speed);
                            action?.Invoke();
                        }
                        catch (InvalidOperationException)
                        {
                            // Not all motor controllers support changing speed
                        }
                    }
                }).Subscribe();
        }


        public static IDisposable HomePressed(IControllerWrapperEvents controller, IMotorController motorController)
        {
            // Each Start press shows a message box until the returned subscription is disposed.
            return ButtonObservables.HomePressed(controller)
                .Do(evt => MessageBox.Show("Home Pressed!"))
                .Subscribe();
        }

        public static IDisposable MoveToPointViaButton(this IControllerWrapperEvents controller, IMotorController motorController, ButtonType buttonType, decimal position)
        {
            // The wrapper is returned rather than the inner subscription, so that disposing it
            // also runs the observer's completion handler, which soft-stops a moving motor.
            var ds = new MoveToPointSubscription(controller, motorController, buttonType, position);
            ds.Subscribe();
            return ds;
        }
    }
}
