/*
 * Simulates a motor controller in memory so that sequences can run without hardware. Position
 * changes only when GetPosition is called: each call waits briefly, advances any active move by
 * elapsed time times the current speed, and then invokes the periodic update action. A caller
 * polling GetPosition therefore drives both the motion and the looping sequence's wait timer.
 * GuaranteedMove returns a task that completes once a simulated move reaches its target. Home
 * finding, initialization and FindHome report success at once, and the alarm, emergency-stop and
 * log members do nothing or return fixed values.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Model;
using Galroza.Util.NotifyException;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.Internal;
using Galroza.Services.ForceCell.Model;

namespace Galroza.Services.ForceCell.Scx11
{
    public class MockMotorController : IMotorController, IDisposable, IExceptionHappened, IWarningHappened, IReaderIdentifier, IFindHomeCompatible, IGetSetSpeed, ISequenceCompatible, IGuaranteedMoveCompatible, ISetIndexedPosition, IKillDeadManSwitch, IDeadManWait, ILogsRetrievable
    {
        #region Fields

        /// <summary>
        /// Time of the last movement update; null means the next tick only records a start time and
        /// moves nothing.
        /// </summary>
        private DateTime? _lastMovementTick;
        /// <summary>
        /// Completion source for the pending GuaranteedMove, replaced on each new guaranteed move.
        /// </summary>
        private TaskCompletionSource<bool> _tcs;
        /// <summary>
        /// Run once when a move reaches its target, with the part of the last interval that was
        /// needed; it completes _tcs and then clears itself.
        /// </summary>
        private Action<TimeSpan> _doWhenMovementDone;

        public decimal MaxInchesPerSecond { get; } = 5M;
        public bool IsHomeFound { get; } = true;
        public bool CanMove { get; } = true;
        public MovementSpeed StartingSpeed { get; } = MovementSpeed.FromInchesPerSecond(0.0M, 3.15M);


        /// <summary>
        /// Target of the current move, null when stopped.
        /// </summary>
        private decimal? LastMoveToPosition { get; set; }

        public bool IsMoving { get; private set; }

        private decimal Position { get; set; }

        /// <summary>
        /// Shared, already completed task returned when a guaranteed move asks for the current
        /// position.
        /// </summary>
        private readonly Task<bool> _completedTask = Task.FromResult(true);

        #endregion Fields

        #region IDisposable members

        public void Dispose()
        {
        }

        #endregion IDisposable members

        #region IReaderIdentifier implementation

        public string ReaderIdentifier => "MockMotorController";

        #endregion IReaderIdentifier implementation

        #region IMotorController Implementation

        #region Event Related

        public event EventHandler<MotorControllerEventArgs> EventHappened;
        public MovementSpeed Speed { get; private set; }

        /// <summary>
        /// Raises SpeedSet synchronously, with the speed in inches per second as extra data, so
        /// subscribers handle it within this call.
        /// </summary>
        public void SetSpeed(MovementSpeed speed)
        {
            Speed = speed;
            EventHappened?.Invoke(this, new MotorControllerEventArgs(
                eventType: MotorControllerEventType.SpeedSet,
                additionalData: (double)Speed.InchesPerSecond));
        }

        public CallResult<decimal, Exception> GetPosition()
        {
            Thread.Sleep(2); // seems to be the fastest the physical machine can turn around a GetPosition() from a call to MoveTo()

            // Each poll advances the simulation and then runs the periodic action; with no poller,
            // nothing moves and no wait ends.
            ServiceStateMachine();
            PeriodicUpdateAction?.Invoke();

            return CallResult<decimal, Exception>.FromResult(Position);
        }

        /// <summary>
        /// While moving, a new target within 0.003 of the current one is ignored; any other target
        /// replaces it without resetting the tick time.
        /// </summary>
        public void MoveTo(decimal position)
        {
            if (IsMoving)
            {
                if (LastMoveToPosition != null)
                {
                    if (Math.Abs(LastMoveToPosition.Value - position) < 0.003M)
                    {
                        return;
                    }
                }
            }

            IsMoving = true;
            LastMoveToPosition = position;
        }

        public void SoftStop()
        {
            StopMovement();
        }

        /// <summary>
        /// Explicit interface member: killing the dead-man switch simply stops the simulated move.
        /// </summary>
        void IKillDeadManSwitch.KillDeadManSwitch()
        {
            StopMovement();
        }

        public void DeadManWait(decimal amount)
        {
        }


        public CallResult<bool, Exception> Initialize(decimal openPosition, bool useFastConnect, IProgress<(int, int)> progress)
        {
            // Initialization always succeeds: it sets a starting speed from 20 and
            // MaxInchesPerSecond and then reports progress as complete, so progress must not be
            // null.
            SetSpeed(MovementSpeed.FromPercentage(20, MaxInchesPerSecond));
            IsInitialized = true;
            progress.Report((5, 5));
            return CallResult<bool, Exception>.FromResult(true);
        }

        /// <summary>
        /// Stores into a fixed 100-slot table, so an index outside 0 to 99 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public void SetIndexedPosition(int index, decimal position) => _knownPositions[index] = position;

        private readonly decimal[] _knownPositions = new decimal[100];

        /// <summary>
        /// Reports home found synchronously, without any movement.
        /// </summary>
        public void FindHome(IMotorControllerState state, Action<bool> onHomeFound)
        {
            onHomeFound(true);
        }

        public event EventHandler<AlarmEventArgs> AlarmStatusChanged;
        public bool IsInitialized { get; private set; }
        public bool AlarmStatus => false;

        public void CheckForAlarm()
        {
        }

        public void CheckEmergencyStop()
        {
        }

        public void ReplaceDataSource(IDataReadWriteSource newSource)
        {
        }

        public void IncreaseRemoteDeadmanTimer()
        {
        }

        public void ClearEmergencyStop()
        {
        }

        public event EventHandler<EstopStatusEventArgs> EstopStatusChanged;

        /// <summary>
        /// Raises HomeFindingDone at once and synchronously, so any subscribed handler runs during
        /// this call.
        /// </summary>
        public void RunHomeFindingSequence()
        {
            EventHappened?.Invoke(this, new MotorControllerEventArgs(eventType: MotorControllerEventType.HomeFindingDone));
        }

        public void SequenceEnded()
        {
        }

        public Task<bool> GuaranteedMove(IMotorControllerState state, decimal position, MovementSpeed speed, decimal? pauseTimeAfter = default)
        {
            // An exact match with the current position needs no move and returns the shared
            // completed task.
            if (Position == position)
            {
                return _completedTask;
            }

            // Raises SpeedSet, which both the guaranteed-move and looping sequences ignore.
            SetSpeed(speed);

            IsMoving = true;
            LastMoveToPosition = position;
            _tcs = new TaskCompletionSource<bool>();
            // The task completes during the GetPosition call whose tick reaches the target;
            // pauseTimeAfter is not used.
            _doWhenMovementDone = (TimeSpan span) =>
            {
                _tcs.SetResult(true);
                _doWhenMovementDone = null;
            };
            return _tcs.Task;
        }

        #endregion Event Related


        #endregion IMotorController Implementation


        private void ServiceStateMachine()
        {
            MovingTick();
        }


        /// <summary>
        /// The first tick after a move begins only stamps the time; later ticks move by the time
        /// since the previous tick, and the move stops once the position equals the target.
        /// </summary>
        private void MovingTick()
        {
            if (!IsMoving)
            {
                return;
            }

            if (_lastMovementTick != null)
            {
                ProcessMovement(
                    currentPosition: Position,
                    moveTo: (decimal)LastMoveToPosition,
                    speed: Speed,
                    elapsedTime: DateTime.Now - (DateTime)_lastMovementTick,
                    _doWhenMovementDone);

                // ProcessMovement clamps to the target on overshoot, so equality here detects
                // arrival and clears the move.
                if (Position == LastMoveToPosition)
                {
                    StopMovement();
                    return;
                }
            }

            _lastMovementTick = DateTime.Now;
        }


        private void StopMovement()
        {
            IsMoving = false;
            LastMoveToPosition = null;
            _lastMovementTick = null;
        }

        /// <summary>
        /// Moves toward the target by elapsed seconds times speed. Example: at 2 in/s over 0.05 s
        /// the step is 0.1; from 1.00 toward 1.06 that overshoots, so the position is set to 1.06
        /// and the callback receives 0.06 / 0.1 of 0.05 s, which is 0.03 s.
        /// </summary>
        private void ProcessMovement(
            decimal currentPosition,
            decimal moveTo,
            MovementSpeed speed,
            TimeSpan elapsedTime,
            Action<TimeSpan> doAfterFinishedAction)
        {
            var moveNegative = moveTo - currentPosition < 0;

            var amountToMove = (decimal)elapsedTime.TotalSeconds * speed.InchesPerSecond;

            if (IsTooFar(currentPosition, moveTo, moveNegative, amountToMove))
            {
                Position = moveTo;
                doAfterFinishedAction?.Invoke(GetTimeSlice(amountToMove, elapsedTime, Math.Abs(currentPosition - moveTo)));
            }
            else
            {
                Position = moveNegative ?
                    currentPosition - amountToMove :
                    currentPosition + amountToMove;
            }
        }

        private static TimeSpan GetTimeSlice(decimal amountToMove, TimeSpan totalTime, decimal movementNeeded)
        {
            return TimeSpan.FromSeconds((double)(movementNeeded / amountToMove) * totalTime.TotalSeconds);
        }

        /// <summary>
        /// True when a full step would pass the target in the direction of travel; landing exactly
        /// on the target does not count as too far.
        /// </summary>
        private static bool IsTooFar(decimal currentPosition, decimal moveTo, bool moveNegative, decimal amountToMove)
        {
            return moveNegative ?
                currentPosition - amountToMove < moveTo :
                currentPosition + amountToMove > moveTo;
        }

        public void SetDeadManWaitTime(decimal amountBeforeAdditionalTime)
        {
        }

        public event EventHandler<NotifyExceptionEventArgs> OnException;

        public void CheckHomeFinding()
        {
        }

        /// <summary>
        /// Set from outside to run on every GetPosition; it can only be read inside this class.
        /// </summary>
        public Action PeriodicUpdateAction { private get; set; }

        public decimal AccelerationTime { get; }

        string ILogsRetrievable.GetLogs() => "";

        public string GetDebugLogs()
        {
            return "";
        }

        public decimal DecelerationTime { get; }

        public EstopStatus EstopStatus { get; }
        public AlarmReason AlarmReason { get; }

        #region IWarningHappened implementation

        public event EventHandler<NotifyExceptionEventArgs> OnWarning;

        #endregion IWarningHappened implementation

        public void ClearHomeFound()
        {
        }

        #region IPropertyLoader

        public event EventHandler<DebugDataEventArgs> DebugData;

        #endregion IPropertyLoader
    }
}
