/*
 * Base for motor controller sequences that follow the current controller through an
 * IMotorControllerState. HandleEventHappened is subscribed to the controller's EventHappened while
 * a sequence runs, and a TaskCompletionSource reports how the run ended. PrepareToRun creates the
 * completion source and subscribes, and SequenceFinished unsubscribes and completes the task. A
 * controller swap on the state detaches the old device and attaches the new one. Dispose finishes
 * with false and releases the state listeners.
 */
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.Util;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Galroza.Services.ForceCell.Scx11
{
    /// <summary>
    /// This is the base class for sequences.
    /// </summary>
    internal abstract class SequenceBase : IDisposable
    {
        private readonly object _lockObject = new object();
        private readonly bool _treatAsSequence;
        /// <summary>
        /// Despite the name, it is a sequential number from the shared counter: the first instance
        /// gets 1, the second 2.
        /// </summary>
        protected int RandomId;
        private bool _isRunning;
        /// <summary>
        /// Static, so the count is shared by every sequence subclass.
        /// </summary>
        private static int _totalCount;
        /// <summary>
        /// Set in PrepareToRun and never cleared here, so PrepareToRun succeeds only once per
        /// instance.
        /// </summary>
        private TaskCompletionSource<bool> _tcs;
        private IMotorControllerState _motorControllerState;

        /// <summary>
        /// Handles an event coming from the controller.
        /// </summary>
        /// <param name="sender">performer of the event</param>
        /// <param name="e">arguments</param>
        protected abstract void HandleEventHappened(object sender, MotorControllerEventArgs e);

        /// <summary>
        /// Run the sequence
        /// <returns>
        /// A Task whose result indicates if the sequence completed naturally (or was cancelled from underneath it).
        /// </returns>
        /// </summary>
        internal abstract Task<bool> Run();
        /// <summary>
        /// Set by DeviceAdded and not cleared by DeviceRemoved, so it holds the last attached
        /// device.
        /// </summary>
        private IMotorController Controller { get; set; }
        
        /// <summary>
        /// The setter detaches from the old state and its device before attaching to the new ones.
        /// </summary>
        protected IMotorControllerState MotorControllerState
        {
            get
            {
                return _motorControllerState;
            }
            private set
            {
                if(_motorControllerState != null)
                {
                    RemoveStateListeners(_motorControllerState);
                    if(_motorControllerState.Device != null)
                    {
                        DeviceRemoved(_motorControllerState.Device);
                    }
                }

                _motorControllerState = value;

                if(_motorControllerState != null)
                {
                    AddStateListeners(_motorControllerState);
                    if (_motorControllerState.Device != null)
                    {
                        DeviceAdded(_motorControllerState.Device);
                    }
                }
            }
        }

        private void AddStateListeners(IMotorControllerState motorControllerState)
        {
            motorControllerState.PropertyChanged += MotorControllerStateOnPropertyChanged;
        }

        private void RemoveStateListeners(IMotorControllerState motorControllerState)
        {
            motorControllerState.PropertyChanged -= MotorControllerStateOnPropertyChanged;
        }

        private void MotorControllerStateOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(IMotorControllerState.Device))
            {
                // The old value is the last device added, not a value taken from the event.
                HandleControllerChange(Controller, _motorControllerState.Device);
            }
        }

        private void HandleControllerChange(IMotorController oldValue, IMotorController newValue)
        {
            if (oldValue != null)
            {
                DeviceRemoved(oldValue);
            }

            if (newValue != null)
            {
                DeviceAdded(newValue);
            }
        }
        protected virtual void DeviceRemoved(IMotorController device)
        {
            ((ISequenceCompatible)device).EventHappened -= HandleEventHappened;
        }

        /// <summary>
        /// Subscribes only while running. Otherwise PrepareToRun adds the subscription later.
        /// </summary>
        protected virtual void DeviceAdded(IMotorController device)
        {
            Controller = device;
            if (IsRunning)
            {
                ((ISequenceCompatible)Controller).EventHappened += HandleEventHappened;
            }
        }

        /// <summary>
        /// The lock keeps reads and writes of the flag atomic across threads.
        /// </summary>
        protected bool IsRunning
        {
            get
            {
                lock (_lockObject)
                {
                    return _isRunning;
                }
            }
            set
            {
                lock (_lockObject)
                {
                    _isRunning = value;
                }
            }
        }

        /// <summary>
        /// Finish the sequence.
        /// </summary>
        /// <param name="completedNaturally">true if the movement completed naturally, false if an external cause (restart, controller change, destruction) caused the early end</param>
        protected void SequenceFinished(bool completedNaturally)
        {
            // Makes repeated calls no-ops, for example Dispose after a natural finish.
            if (!IsRunning)
            {
                return;
            }

            IsRunning = false;
            ((ISequenceCompatible)Controller).EventHappened -= HandleEventHappened;
            // The SequenceEnded notice is sent only for instances built with forceReceive true,
            // and only while the task has not yet completed.
            if (_treatAsSequence && _tcs.Task.IsStillRunning())
            {
                ((ISequenceCompatible)Controller).SequenceEnded();
            }
            // The awaiter of CurrentTask receives true for a natural finish and false for an
            // external end.
            _tcs.SetResult(completedNaturally);
        }

        /// <summary>
        /// Assigning MotorControllerState runs its setter, which sets Controller from the state's
        /// current device.
        /// </summary>
        protected SequenceBase(IMotorControllerState controllerState, bool forceReceive)
        {
            _treatAsSequence = forceReceive;
            MotorControllerState = controllerState;
            _totalCount++;
            RandomId = _totalCount;
        }

        /// <summary>
        /// Must run before the sequence starts so the task exists and events arrive.
        /// </summary>
        protected void PrepareToRun()
        {
            if (_tcs != null)
            {
                throw new InvalidOperationException("Trying to run the same sequence twice before it's finished!");
            }
            _tcs = new TaskCompletionSource<bool>();
            ((ISequenceCompatible)Controller).EventHappened += HandleEventHappened;
        }

        /// <summary>
        /// Null until PrepareToRun has run.
        /// </summary>
        protected Task<bool> CurrentTask => _tcs?.Task;

        /// <summary>
        /// Ends any active run with false, then detaches from the state and the device.
        /// </summary>
        public void Dispose()
        {
            SequenceFinished(false);

            if (_motorControllerState != null)
            {
                RemoveStateListeners(_motorControllerState);
                if (_motorControllerState.Device != null)
                {
                    DeviceRemoved(_motorControllerState.Device);
                }
            }
        }
    }
}
