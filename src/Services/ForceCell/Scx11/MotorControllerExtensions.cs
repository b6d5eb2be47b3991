/*
 * Adds an extension on a motor controller state that builds a LoopingRepSequence from the given
 * range, speeds, waits, rep count and accumulator. It runs the sequence at once and returns its
 * task, which completes with true only when the final rep finishes.
 */
using System.Threading.Tasks;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.MotorController.EventStream;

namespace Galroza.Services.ForceCell.Scx11
{
    public static class MotorControllerExtensions
    {
        public static Task<bool> RunLoopingSequence(this IMotorControllerState state, RangeOfMotion rangeOfMotion, RepSpeedWaitParams speedWaitParams, uint numReps, IEventStreamAccumulatorInput accumulator)
        {
            return new LoopingRepSequence(
                    motorControllerState: state,
                    rangeOfMotion: rangeOfMotion,
                    speedWaitParams: speedWaitParams,
                    numReps: numReps,
                    accumulator: accumulator
                )
                .Run();
        }
    }
}
