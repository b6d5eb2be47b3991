/*
 * Drives a repeated back-and-forth exercise. For each rep it makes a guaranteed move to the end of
 * the range at the first-half speed, waits, then makes a guaranteed move back to the start at the
 * second-half speed, and waits again; this repeats until the rep count is reached. Progress is a
 * small state machine keyed by CurrentStep, which uses MotorControllerEventType values as step
 * names, and each step is also reported to the accumulator with a timestamp. Each move continues
 * the machine when its task returns true, and waits are timed by the device's periodic update
 * callback, so the machine is advanced from callbacks rather than from a loop. Stops and alarms
 * from the device end the task with false.
 */
using System;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.MotorController.EventStream;

namespace Galroza.Services.ForceCell.Scx11
{
    internal class LoopingRepSequence : SequenceBase
    {
        #region Properties

        /// <summary>
        /// Current state of the step machine; it is set before each recursive
        /// ProcessNextSequenceStep call, and BeginWaiting and FinishWaiting read it to choose the
        /// wait amount and the next step.
        /// </summary>
        private MotorControllerEventType CurrentStep { get; set; }

        private RangeOfMotion RangeOfMotion { get; }
        private RepSpeedWaitParams SpeedWaitParams { get; }
        private uint NumReps { get; }
        private IEventStreamAccumulatorInput Accumulator { get; }

        /// <summary>
        /// Zero-based index of the rep in progress; it starts at -1 so that the first RepStarted
        /// step raises it to 0.
        /// </summary>
        private int CurrentRep { get; set; }

        private IGuaranteedMoveCompatible SequenceCompatibleMotorController { get; set; }

        #endregion

        #region Constructor

        internal LoopingRepSequence(IMotorControllerState motorControllerState, RangeOfMotion rangeOfMotion, RepSpeedWaitParams speedWaitParams, uint numReps, IEventStreamAccumulatorInput accumulator)
            : base(motorControllerState, forceReceive: false)
        {
            RangeOfMotion = rangeOfMotion;
            SpeedWaitParams = speedWaitParams;
            NumReps = numReps;
            Accumulator = accumulator;
        }

        #endregion Constructor

        #region Abstract implementation

        protected override void DeviceRemoved(IMotorController device)
        {
            base.DeviceRemoved(device);
            SequenceCompatibleMotorController = null;
        }

        protected override void DeviceAdded(IMotorController device)
        {
            base.DeviceAdded(device);
            SequenceCompatibleMotorController = device;
        }

        internal override Task<bool> Run()
        {
            PrepareToRun();
            // Must be set before the first step, because ProcessNextSequenceStep does nothing
            // while IsRunning is false.
            IsRunning = true;
            // Starting at RepSequenceStarted makes the first step record the start and reset the
            // rep counter.
            CurrentStep = MotorControllerEventType.RepSequenceStarted;
            ProcessNextSequenceStep();
            return CurrentTask;
        }

        protected override void HandleEventHappened(object sender, MotorControllerEventArgs e)
        {
            switch (e.EventType)
            {
                case MotorControllerEventType.EstopTriggered:
                case MotorControllerEventType.ControlStop:
                    // An emergency stop is recorded in the stream as a control stop.
                    Accumulator.OnEvent(MotorControllerEventType.ControlStop, DateTime.Now);
                    // Waiting is torn down first, so the periodic callback cannot advance the
                    // steps; then the task completes with false and the device is told to stop
                    // softly.
                    DismantleWaiting();
                    SequenceFinished(false);
                    SequenceCompatibleMotorController.SoftStop();
                    break;
                case MotorControllerEventType.Alarm:
                    // an alarm also counts as a control stop
                    Accumulator.OnEvent(MotorControllerEventType.Alarm, DateTime.Now);
                    Accumulator.OnEvent(MotorControllerEventType.ControlStop, DateTime.Now);
                    // Unlike a control stop, no SoftStop is sent for an alarm.
                    DismantleWaiting();
                    SequenceFinished(false);
                    break;
                case MotorControllerEventType.RepSequenceStarted:
                case MotorControllerEventType.RepStarted:
                case MotorControllerEventType.FirstHalfStarted:
                case MotorControllerEventType.FirstHalfFinished:
                case MotorControllerEventType.SecondHalfStarted:
                case MotorControllerEventType.SecondHalfFinished:
                case MotorControllerEventType.RepFinished:
                case MotorControllerEventType.ProgressUpdate:
                case MotorControllerEventType.HomeFindingDone:
                case MotorControllerEventType.Pause:
                    // Step events are generated by this class and not received from the device, so
                    // getting one throws, as does any unlisted type.
                    throw new ArgumentOutOfRangeException($"Looping Rep Sequence should never get a: {e.EventType} event!");
                default:
                    throw new ArgumentOutOfRangeException($"Looping Rep Sequence should never get a: {e.EventType} event!");
                // These arrive while the nested guaranteed moves run and are ignored.
                case MotorControllerEventType.GotMaxSpeed:
                case MotorControllerEventType.IndexCalled:
                case MotorControllerEventType.SpeedSet:
                case MotorControllerEventType.BeginRemoteMove:
                    break;
            }
        }
        #endregion Abstract implementation

        #region Sequence Logic

        private void ProcessNextSequenceStep()
        {
            // Halts the machine once the task is finished or missing, for example after a stop
            // event, so a late move continuation or wait cannot push it further.
            if ((CurrentTask?.IsCompleted ?? true) || !IsRunning)
            {
                return;
            }

            switch (CurrentStep)
            {
                case MotorControllerEventType.RepSequenceStarted:
                    Accumulator.OnEvent(MotorControllerEventType.RepSequenceStarted, DateTime.Now);
                    CurrentRep = -1;
                    CurrentStep = MotorControllerEventType.RepStarted;
                    // Steps with no device work chain straight on by recursion; depth stays small
                    // because move and wait steps return and resume later from callbacks.
                    ProcessNextSequenceStep();
                    break;
                case MotorControllerEventType.RepStarted:
                    Accumulator.OnEvent(MotorControllerEventType.RepStarted, DateTime.Now);
                    CurrentRep++;
                    CurrentStep = MotorControllerEventType.FirstHalfStarted;
                    ProcessNextSequenceStep();
                    break;
                case MotorControllerEventType.FirstHalfStarted:
                    Accumulator.OnEvent(MotorControllerEventType.FirstHalfStarted, DateTime.Now);
                    // The end-of-range move uses the first-half speed and passes the wait after
                    // the first half as the device pause time.
                    SequenceCompatibleMotorController.GuaranteedMove(
                        state: MotorControllerState,
                        position: RangeOfMotion.EndPosition,
                        speed: SpeedWaitParams.FirstHalfSpeed,
                        pauseTimeAfter: SpeedWaitParams.WaitAfterFirstHalf
                    ).ContinueWith(t =>
                    {
                        // Only a successful move advances the machine; on false it stays at
                        // FirstHalfStarted, and ending the task is left to HandleEventHappened.
                        if (t.Result)
                        {
                            CurrentStep = MotorControllerEventType.FirstHalfFinished;
                            ProcessNextSequenceStep();
                        }
                    });
                    break;
                case MotorControllerEventType.FirstHalfFinished:
                    Accumulator.OnEvent(MotorControllerEventType.FirstHalfFinished, DateTime.Now);
                    BeginWaiting(); // this will progress the sequence when done waiting
                    break;
                case MotorControllerEventType.SecondHalfStarted:
                    Accumulator.OnEvent(MotorControllerEventType.SecondHalfStarted, DateTime.Now);
                    // The return move to the start position uses the second-half speed and the
                    // wait after the second half.
                    SequenceCompatibleMotorController.GuaranteedMove(
                        state: MotorControllerState,
                        position: RangeOfMotion.StartPosition,
                        speed: SpeedWaitParams.SecondHalfSpeed,
                        pauseTimeAfter: SpeedWaitParams.WaitAfterSecondHalf
                    ).ContinueWith(t =>
                    {
                        // As for the first half, a false result leaves the machine where it is.
                        if (t.Result)
                        {
                            CurrentStep = MotorControllerEventType.SecondHalfFinished;
                            ProcessNextSequenceStep();
                        }
                    });
                    break;
                case MotorControllerEventType.SecondHalfFinished:
                    {
                        HandlePauseAfterSecondHalf();  // this will progress the sequence when done waiting
                        break;
                    }
                case MotorControllerEventType.RepFinished:
                    Accumulator.OnEvent(MotorControllerEventType.RepFinished, DateTime.Now);
                    // Example with NumReps 3: after rep indexes 0 and 1 the machine loops back to
                    // RepStarted, and after index 2 it goes to RepSequenceFinished.
                    CurrentStep = IsLastRep() ? MotorControllerEventType.RepSequenceFinished : MotorControllerEventType.RepStarted;
                    ProcessNextSequenceStep();
                    break;
                case MotorControllerEventType.RepSequenceFinished:
                    Accumulator.OnEvent(MotorControllerEventType.RepSequenceFinished, DateTime.Now);
                    SequenceFinished(true);
                    break;
            }
        }

        /// <summary>
        /// On the last rep, both the wait after the second half and the SecondHalfFinished stream
        /// event are skipped, so the sequence finishes right after the final return move; earlier
        /// reps record the event and wait.
        /// </summary>
        private void HandlePauseAfterSecondHalf()
        {
            if (IsLastRep())
            {
                CurrentStep = MotorControllerEventType.RepFinished;
                ProcessNextSequenceStep();
                return;
            }
            else
            {
                Accumulator.OnEvent(MotorControllerEventType.SecondHalfFinished, DateTime.Now);
                BeginWaiting();
            }
        }

        /// <summary>
        /// True when the current rep is the final one; with NumReps 0 it is already true at rep 0,
        /// so at least one rep runs.
        /// </summary>
        private bool IsLastRep() => CurrentRep + 1 >= NumReps;

        #endregion Sequence Logic

        #region Pause Logic
        /// <summary>
        /// Wait state shared by BeginWaiting, the periodic CheckWaitRemaining callback,
        /// FinishWaiting and DismantleWaiting.
        /// </summary>
        private bool IsWaiting { get; set; }

        private decimal WaitAmount { get; set; }
        private DateTime PauseStartTime { get; set; }

        private void BeginWaiting()
        {
            // The wait that applies is taken from the step that started it: the second-half wait
            // after the second half, otherwise the first-half wait.
            WaitAmount = CurrentStep == MotorControllerEventType.SecondHalfFinished ? SpeedWaitParams.WaitAfterSecondHalf : SpeedWaitParams.WaitAfterFirstHalf;
            IsWaiting = true;
            PauseStartTime = DateTime.Now;
            // The device calls this action periodically, so the wait is polled rather than timed;
            // the immediate call also ends a zero wait without waiting for a poll.
            SequenceCompatibleMotorController.PeriodicUpdateAction = CheckWaitRemaining;
            CheckWaitRemaining();
        }

        private void CheckWaitRemaining()
        {
            if (!IsWaiting)
            {
                return;
            }

            if (CurrentTask?.IsCompleted ?? true)
            {
                // this is an error state, but still need to make sure waiting can end
                DismantleWaiting();
                return;
            }

            // WaitAmount is in seconds. Example: a 2.5 s wait begun at time t and polled at t +
            // 1.0 s leaves 1.5 s, which is reported as a Pause event; the first poll after t + 2.5
            // s finishes the wait.
            var remainingTime = PauseStartTime + TimeSpan.FromSeconds((double)WaitAmount) - DateTime.Now;
            if (remainingTime.Ticks <= 0)
            {
                FinishWaiting();
            }
            else
            {
                Accumulator.OnEvent(MotorControllerEventType.Pause, DateTime.Now, remainingTime.TotalSeconds);
            }
        }

        private void FinishWaiting()
        {
            // Ensures that a call after the wait has ended cannot advance the step a second time.
            if (!IsWaiting)
            {
                return;
            }

            DismantleWaiting();
            // After the first-half wait the return move starts; after the second-half wait the rep
            // is finished.
            CurrentStep = CurrentStep == MotorControllerEventType.FirstHalfFinished ? MotorControllerEventType.SecondHalfStarted : MotorControllerEventType.RepFinished;
            ProcessNextSequenceStep();
        }

        private void DismantleWaiting()
        {
            IsWaiting = false;
            // Clearing the action stops further polling; the dead-man switch is killed only if the
            // controller supports IDeadManWait.
            SequenceCompatibleMotorController.PeriodicUpdateAction = null;

            if (SequenceCompatibleMotorController is IDeadManWait deadManWait)
            {
                deadManWait.KillDeadManSwitch();
            }
        }

        #endregion
    }
}
