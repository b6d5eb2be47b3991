/*
 * Collects motor-controller events into a list while accumulation is on, and raises OnEventData
 * for each event it accepts. StartAccumulating clears the list and then turns collection on.
 * StopAccumulating turns collection off and keeps what was gathered, and Reset clears the list
 * only while collection is off.
 */
using System;
using System.Collections.Generic;
using Galroza.Services.ForceCell.Model;

namespace Galroza.Services.ForceCell.MotorController.EventStream
{
    public class EventStreamAccumulator : IEventStreamAccumulatorControl, IEventStreamAccumulatorOutput, IEventStreamAccumulatorInput
    {
        public EventStreamAccumulator()
        {
            Events = new List<EventStreamData>();
        }

        public void StartAccumulating()
        {
            Reset();
            Active = true;
        }

        public void StopAccumulating()
        {
            Active = false;
        }

        public void Reset()
        {
            // This throws while active, so calling StartAccumulating twice without
            // StopAccumulating in between fails here.
            if(Active)
                throw new Exception("Should not call Reset() when active!");

            Events.Clear();
        }

        public IList<EventStreamData> Events { get; }

        public void OnEvent(MotorControllerEventType eventType, DateTime time, double? additionalData = null)
        {
            // While inactive, BurstComplete events still reach OnEventData subscribers but are not
            // stored, and every other event is dropped.
            if(!Active && eventType != MotorControllerEventType.BurstComplete)
                return;

            var data = new EventStreamData(time, eventType, additionalData);

            if(Active)
                Events.Add(data);

            OnEventData?.Invoke(this, data);
        }

        private bool Active { get; set; }

        public event EventHandler<EventStreamData> OnEventData;
    }
}
