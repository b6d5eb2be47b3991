/*
 * Runs one move of the motor controller to a position at a given speed, and reports through the
 * base sequence's task whether the move ended normally. Run saves the current speed, sets the
 * requested speed and dead-man wait, stores the target in the guaranteed-move index slot, and then
 * calls the supplied action that starts the move on the device. Completion arrives as motor
 * controller events: IndexCalled ends it with true, while an emergency stop, control stop or alarm
 * ends it with false, and in both cases the saved speed is put back. The device reference comes
 * from DeviceAdded and DeviceRemoved, so Run needs a device to be present.
 */
using System;
using System.Threading.Tasks;
using Galroza.Model;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController;

namespace Galroza.Services.ForceCell.Scx11
{
    /*
     * Intended sequence:
     *  1. Set the speed to the given speed
     *  2. Move to the given position
     *  3. Handle a notification that the movement has stopped, successfully or not.
     */

    internal class GuaranteedMoveSequence : SequenceBase
    {
        #region Fields

        private IGuaranteedMoveCompatible _motorController;
        private readonly decimal _position;
        private readonly MovementSpeed _speedToSet;
        private readonly decimal? _pauseTime;
        private readonly Action _callToRunSequence;
        /// <summary>
        /// Speed read at the start of Run; FinishSequence writes it back only if its percentage is
        /// above zero.
        /// </summary>
        private MovementSpeed _speedBeforeSequenceRun;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// A null pauseTime means no pause is wanted, and then the dead-man switch is killed as
        /// soon as the index is reached.
        /// </summary>
        internal GuaranteedMoveSequence(IMotorControllerState motorControllerState, decimal position, MovementSpeed speedToSet, decimal? pauseTime, Action callToRunSequence)
            : base(motorControllerState, forceReceive: true)
        {
            _position = position;
            _speedToSet = speedToSet;
            _pauseTime = pauseTime;
            _callToRunSequence = callToRunSequence;
        }

        #endregion Constructor

        #region Abstract implementation

        protected override void DeviceAdded(IMotorController device)
        {
            base.DeviceAdded(device);
            _motorController = device;
        }

        protected override void DeviceRemoved(IMotorController device)
        {
            base.DeviceRemoved(device);
            _motorController = null;
        }

        internal override Task<bool> Run()
        {
            PrepareToRun();

            /* 1 */
            _speedBeforeSequenceRun = _motorController.Speed;
            _motorController.SetSpeed(_speedToSet);
            // A null pause time is sent to the device as a zero wait.
            _motorController.SetDeadManWaitTime(_pauseTime ?? 0);

            /* 2 */
            _motorController.SetIndexedPosition(OnboardVariables.GuaranteedMoveIndex, _position);
            // Starts the move through the caller-supplied action, only after the speed, wait time
            // and indexed target have been written.
            _callToRunSequence();
            // Marked running only once the move is started; the returned task completes when
            // FinishSequence calls SequenceFinished.
            IsRunning = true;
            return CurrentTask;
        }

        protected override void HandleEventHappened(object sender, MotorControllerEventArgs e)
        {
            switch (e.EventType)
            {
                case MotorControllerEventType.IndexCalled:
                    // With no pause requested, the dead-man switch is killed at once instead of
                    // waiting.
                    if (_pauseTime == null)
                    {
                        _motorController.KillDeadManSwitch();
                    }

                    FinishSequence(true);
                    break;
                case MotorControllerEventType.EstopTriggered:
                case MotorControllerEventType.ControlStop:
                // Any stop or alarm ends the sequence unsuccessfully; the speed is still restored.
                case MotorControllerEventType.Alarm:
                    FinishSequence(false);
                    return;
                case MotorControllerEventType.RepSequenceStarted:
                case MotorControllerEventType.RepStarted:
                case MotorControllerEventType.FirstHalfStarted:
                case MotorControllerEventType.FirstHalfFinished:
                case MotorControllerEventType.SecondHalfStarted:
                case MotorControllerEventType.SecondHalfFinished:
                case MotorControllerEventType.RepFinished:
                case MotorControllerEventType.RepSequenceFinished:
                case MotorControllerEventType.ProgressUpdate:
                case MotorControllerEventType.HomeFindingDone:
                    // Rep, progress and home events belong to other sequences, so receiving one
                    // here throws, as does any unlisted event type.
                    throw new ArgumentOutOfRangeException($"Guaranteed Move Sequence should never get a: {e.EventType} event!");
                default:
                    throw new ArgumentOutOfRangeException($"Guaranteed Move Sequence should never get a: {e.EventType} event!");
                // SpeedSet, GotMaxSpeed and BeginRemoteMove arrive during a normal move and are
                // ignored; SetSpeed in Run raises SpeedSet itself.
                case MotorControllerEventType.SpeedSet:
                case MotorControllerEventType.GotMaxSpeed:
                case MotorControllerEventType.BeginRemoteMove:
                    break;
            }
        }

        #endregion Abstract implementation

        #region Helpers

        /// <summary>
        /// Shared end path for success and failure: the speed is restored before SequenceFinished,
        /// so the device is back at its earlier speed by the time the task completes.
        /// </summary>
        private void FinishSequence(bool success)
        {
            // restore the speed that was set before the sequence ran
            if (_speedBeforeSequenceRun.Percentage > 0)
            {
                _motorController.SetSpeed(_speedBeforeSequenceRun);
            }

            SequenceFinished(success);
        }

        #endregion Helpers
    }
}
