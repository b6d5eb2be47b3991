/*
 * Static helpers that move the exercise machine's motor to positions tied to a set and pick
 * movement speeds. The position helpers read optional positions from the set's configuration and
 * fall back to the motor controller's home position. The move helpers either start a move after a
 * two-second delay or stop the motor and move straight away. CalculateSpeedToMove turns a distance
 * and time into a speed capped at the motor's maximum.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Data.Domain;
using Galroza.Screens.ExerciseScreen.ViewModel.ExerciseProgress;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Model;
using Galroza.Screens.ExerciseScreen.MovementMode.Static;
using Galroza.Services.ForceCell.Model;

namespace Galroza.Screens.ExerciseScreen.MovementMode;

internal static class MovementModeUtils
{
   
    internal static async Task MoveToPreExercisePosition(ExerciseSet set, IExerciseState parentExerciseState, IPositionSource positionSource, MotorHandler motorHandler)
    {
        // Only the before-exercise state moves the machine; in any other state the method does
        // nothing.
        if (parentExerciseState is BeforeExerciseState)
        {
            //Move the machine to the pre-exercise position
            if (set.ExerciseConfiguration.PreExercisePosition is decimal preExercisePosition)
            {
                // A machine already at or past the target is not moved back.
                if ((decimal)positionSource.Position < preExercisePosition)
                {
                    await motorHandler.DelayedMoveTo(preExercisePosition, TimeSpan.FromSeconds(2),
                        $@"Moving to Position {preExercisePosition:F0}""");
                }
            }
        }
    }

    /// <summary>
    /// Targets PostSetPositionsPosition; when it is not configured, the method returns without
    /// moving.
    /// </summary>
    internal static async Task MoveToPreExerciseCountdownCanceledPosition(ExerciseSet set, MotorHandler motorHandler)
    {
        //Move the machine to the pre-exercise position on count down cancel event.
        if (set.ExerciseConfiguration.PostSetPositionsPosition is decimal position)
        {
            await motorHandler.DelayedMoveTo(
                position,
                TimeSpan.FromSeconds(2),
                $@"Moving to Position {position:F0}""");
        }
    }

    internal static Task MoveToPositionIntelligently(bool shouldMoveImmediately, decimal moveTo, MotorHandler motorHandler, string additionalMessage)
    {
        // A null message adds nothing and keeps the cancel button. A non-empty message goes on its
        // own line above the position text and hides the button. An empty string adds only a
        // newline and keeps the button.
        var additionalMessageWithNewlineIfNecessary = additionalMessage is null ? "" : additionalMessage + "\n";
        var hideCancelButton = !String.IsNullOrEmpty(additionalMessage);
        if (shouldMoveImmediately)
        {
            // The immediate path prepares and stops the motor before starting the move, and the
            // move uses no cancellation token.
            motorHandler.PrepareToMove();
            motorHandler.StopTheMotor();
            return motorHandler.MoveTheMotor(moveTo, 
                70,
                $@"{additionalMessageWithNewlineIfNecessary}Moving to Position: {moveTo:F0}""", 
                CancellationToken.None, hideCancelButton);
        }
        else
        {
            return motorHandler.DelayedMoveTo(moveTo, TimeSpan.FromSeconds(2),
                $@"{additionalMessageWithNewlineIfNecessary}Moving to Position: {moveTo:F0}""", hideCancelButton);
        }
    }


    internal static decimal CanceledPosition(ExerciseSet exerciseSet,
        MotorControllerValues motorControllerValues)
    {
        if (exerciseSet is null)
        {
            return motorControllerValues.HomePosition;
        }

        // Fallback order is the pre-exercise position, then the post-exercise position, then home;
        // a null set goes straight to home.
        return exerciseSet.ExerciseConfiguration.PreExercisePosition ??
               exerciseSet.ExerciseConfiguration.PostExercisePosition ?? motorControllerValues.HomePosition;
    }

    internal static decimal PostExercisePosition(ExerciseSet exerciseSet, MotorControllerValues motorControllerValues)
    {
        if (exerciseSet is null)
        {
            return motorControllerValues.HomePosition;
        }

        return exerciseSet.ExerciseConfiguration.PostExercisePosition ?? motorControllerValues.HomePosition;
    }

    internal static MovementSpeed CalculateSpeedToMove(
        decimal distance,
        decimal expectedTime,
        decimal maxInchesPerSecond)
    {
        decimal acceleration = 0.25m;
        decimal decceleration = 0.25m;

        var speed = SpeedCalculations.CalculateNecessarySpeed(distance, acceleration, decceleration, 0.0m, expectedTime);

        // A null result falls back to 0.5 inches per second, and a result above the maximum is
        // capped to that maximum.
        if (speed == null)
        {
            return MovementSpeed.FromInchesPerSecond(0.5m, maxInchesPerSecond);
        }

        if (speed.Value > maxInchesPerSecond)
        {
            return MovementSpeed.FromInchesPerSecond(maxInchesPerSecond, maxInchesPerSecond);
        }

        return MovementSpeed.FromInchesPerSecond(speed.Value, maxInchesPerSecond);
    }

    internal static bool ShouldMoveImmediately(ExerciseSet exerciseSet)
    {
        // Both must hold: the exercise is resisted knee extensions and the machine type is
        // ResistedKneeFlexExt.
        return exerciseSet.Exercise == ExerciseType.ResistedKneeExtensions &&
               exerciseSet.MachineType == MachineType.ResistedKneeFlexExt;
    }
}
