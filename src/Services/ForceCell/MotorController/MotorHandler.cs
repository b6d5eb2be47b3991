/*
 * Moves the motor on request: cancellable delayed moves, plain moves, retraction and the dead-man
 * wait switch. PrepareToMove cancels the current token source and creates a fresh one, so a
 * pending delayed move is abandoned when a newer one is prepared or movement mode is detached. A
 * move raises MovingMessageShowing before the guaranteed move and MovingMessageHidden after it. A
 * move is skipped when the position source is already close enough to the target.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Model;
using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Services.ForceCell.Scx11;

namespace Galroza.Services.ForceCell.MotorController
{
    public class MotorHandler
    {
        private CancellationTokenSource _cts;

        public MotorHandler(IMotorControllerState motorState, IPositionSource positionSource)
        {
            MotorState = motorState;
            PositionSource = positionSource;
        }

        private IMotorControllerState MotorState { get; }
        private IPositionSource PositionSource { get; }

        public event EventHandler<(string message, bool hasWarning)> MovingMessageShowing;
        public event EventHandler MovingMessageHidden;

        public void MovementModeDetached()
        {
            CancelAnyPendingMoves();
        }

        public void StopTheMotor()
        {
            ((ISequenceCompatible) MotorState.Device).SoftStop();
        }

        public async Task DelayedMoveTo(decimal position, TimeSpan delayLength, string messageToDisplay, bool hasWarning = false)
        {
            try
            {
                PrepareToMove();
                // If the token is cancelled during the wait, the delay throws
                // TaskCanceledException, and the catch swallows it so the move simply does not
                // happen.
                await Task.Delay(delayLength, _cts.Token);
                await MoveTheMotor(position, 70, messageToDisplay, _cts.Token, hasWarning);
            }
            catch(TaskCanceledException)
            {
            }
        }

        public void PrepareToMove()
        {
            CancelAnyPendingMoves();
            _cts = new CancellationTokenSource();
        }

        public async Task<bool> MoveTheMotor(decimal position, int speedPercentage, string messageToDisplay, CancellationToken token, bool hasWarning = false)
        {
            // The motor is soft-stopped first on every call, even when the move is then cancelled
            // or found unnecessary.
            StopTheMotor();
            if(token.IsCancellationRequested) { return false; }
            if(!NeedsToMove(position)) { return true; }

            MovingMessageShowing?.Invoke(this, (messageToDisplay, hasWarning));
            bool moveReported = await ((IGuaranteedMoveCompatible) MotorState.Device).GuaranteedMove(MotorState,
                position, MovementSpeed.FromPercentage(speedPercentage,
                    MotorState.Device.MaxInchesPerSecond));
            MovingMessageHidden?.Invoke(this, EventArgs.Empty);
            
            return moveReported;
        }

        public void CancelAnyPendingMoves()
        {
            _cts?.Cancel();
        }

        public static decimal ClosestTo(decimal measuringPoint, decimal value1, decimal value2)
        {
            // Ties go to value2: a measuring point of 5 with values 4 and 6 gives distances 1 and
            // 1, and since 1 < 1 is false the result is 6.
            return Math.Abs(measuringPoint - value1) < Math.Abs(measuringPoint - value2) ? value1 : value2;
        }

        /// <summary>
        /// A move is needed only when the distance exceeds .003: at 1.000 with a target of 1.002
        /// the distance is .002, so no move is made.
        /// </summary>
        public bool NeedsToMove(decimal position)
        {
            //get the difference between the requested position and the current position
            return Math.Abs((decimal) PositionSource.Position - position) > .003M;
        }

        public Task<bool> RetractMachine()
        {
            return MoveTheMotor(MotorState.RetractedPosition, 50, "Retracting Machine", CancellationToken.None);
        }

        public void SetupDeadManWaitSwitch(decimal refreshInterval)
        {
            // Any running switch is killed before a new wait with the given refresh interval
            // starts, and nothing happens while the motor is not ready.
            if(MotorState.IsReady)
            {
                ((IKillDeadManSwitch) MotorState.Device).KillDeadManSwitch();
                ((IDeadManWait) MotorState.Device).DeadManWait(refreshInterval);
            }
        }

        public void KillDeadManWaitSwitch()
        {
            if(MotorState.IsReady)
            {
                ((IKillDeadManSwitch) MotorState.Device).KillDeadManSwitch();
            }
        }
    }
}
