/*
 * Connects a motor controller's event source to an EventStreamAccumulator. Build checks that the
 * control and input interfaces refer to the same accumulator, the constructor subscribes to the
 * controller's EventHappened, and Dispose unsubscribes again. Only BurstComplete events are
 * forwarded, stamped with the local time at which the handler runs.
 */
using System;
using Galroza.Services.ForceCell.Scx11;

namespace Galroza.Services.ForceCell.MotorController.EventStream
{
    public class EventStreamOrchestrator : IEventStreamOrchestrator, IDisposable
    {
        private IMotorController MotorController { get; }
        private IEventStreamAccumulatorInput InputMechanism { get; }

        /// <summary>
        /// The constructor is private so that Build's checks run first. The controller must
        /// implement ISequenceCompatible, or the cast here throws.
        /// </summary>
        private EventStreamOrchestrator(IMotorController motorController, EventStreamAccumulator accumulator)
        {
            InputMechanism = accumulator;
            EventStream = accumulator;
            MotorController = motorController;

            ((ISequenceCompatible) MotorController).EventHappened += MotorControllerOnEventHappened;
        }

        private void MotorControllerOnEventHappened(object sender, MotorControllerEventArgs args)
        {
            if(args.EventType != ForceCell.Model.MotorControllerEventType.BurstComplete)
                return;

            InputMechanism.OnEvent(args.EventType, DateTime.Now, args.AdditionalData);
        }

        public IEventStreamAccumulatorControl EventStream { get; }

        public static IEventStreamOrchestrator Build(IMotorController motorController, IEventStreamAccumulatorControl streamControl,
            IEventStreamAccumulatorInput streamInput)
        {
            // Both parameters must be the same object, because the orchestrator feeds events in
            // through one interface while callers control and read the stream through the other.
            if(!ReferenceEquals(streamControl, streamInput))
                throw new ArgumentException("Expecting streamControl and streamInput to be the same instance.", nameof(streamControl));

            if(!(streamControl is EventStreamAccumulator))
                throw new ArgumentException("streamControl should be an instance of EventStreamAccumulator");

            return new EventStreamOrchestrator(motorController, (EventStreamAccumulator) streamControl);
        }

        public void Dispose()
        {
            ((ISequenceCompatible) MotorController).EventHappened -= MotorControllerOnEventHappened;
        }
    }
}
