/*
 * Runs the device's home-finding routine as a sequence and reports the outcome through a callback.
 * Run remembers the current speed and starts home finding. A HomeFindingDone, ControlStop,
 * AbortHome or Alarm event then restores that speed, completes the sequence task, asks the device
 * to check its home state and invokes the callback. All other events are ignored.
 */
using System;
using System.Threading.Tasks;
using Galroza.Model;
using Galroza.Services.ForceCell.ExtensionMethods;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController;

namespace Galroza.Services.ForceCell.Scx11
{
    internal class HomeFindingSequence : SequenceBase
    {
        #region Fields

        private IFindHomeCompatible _motorController;
        private readonly Action<bool> _runOnHomeFound;
        /// <summary>
        /// Speed captured in Run and written back unconditionally in FinishSequence.
        /// </summary>
        private MovementSpeed _speedBeforeSequenceRun;

        #endregion Fields

        #region Constructor

        public HomeFindingSequence(IMotorControllerState motorControllerState, Action<bool> runOnHomeFound)
            : base(motorControllerState, forceReceive: true)
        {
            _runOnHomeFound = runOnHomeFound;
        }

        #endregion Constructor

        #region Abstract implementation

        protected override void DeviceRemoved(IMotorController device)
        {
            base.DeviceRemoved(device);
            _motorController = null;
        }

        protected override void DeviceAdded(IMotorController device)
        {
            base.DeviceAdded(device);
            _motorController = device;
        }

        internal override Task<bool> Run()
        {
            PrepareToRun();

            _speedBeforeSequenceRun = _motorController.Speed;
            _motorController.RunHomeFindingSequence();

            IsRunning = true;

            return CurrentTask;
        }

        protected override void HandleEventHappened(object sender, MotorControllerEventArgs e)
        {
            switch (e.EventType)
            {
                case MotorControllerEventType.HomeFindingDone:
                case MotorControllerEventType.ControlStop:
                case MotorControllerEventType.AbortHome:
                case MotorControllerEventType.Alarm:
                    // Only AbortHome is passed to the callback as unsuccessful; done, control stop
                    // and alarm all count as successful.
                    FinishSequence(e.EventType != MotorControllerEventType.AbortHome);
                    break;
            }
        }

        #endregion Abstract implementation

        #region Helpers

        private void FinishSequence(bool consideredSuccessful)
        {
            _motorController.SetSpeed(_speedBeforeSequenceRun);
            // The sequence task itself always completes with true; the outcome is carried by the
            // callback argument.
            SequenceFinished(true);
            // Runs after the task completes and before the callback is invoked.
            _motorController.CheckHomeFinding();
            _runOnHomeFound(consideredSuccessful);
        }

        #endregion Helpers
    }
}
