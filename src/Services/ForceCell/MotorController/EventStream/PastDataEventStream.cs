/*
 * Presents an already recorded list of events through the same control and output interfaces as a
 * live accumulator. A null list becomes an empty one, and the start, stop and reset calls do
 * nothing, so the list is never changed here.
 */
using System;
using System.Collections.Generic;
using Galroza.Services.ForceCell.Model;

namespace Galroza.Services.ForceCell.MotorController.EventStream
{
    public class PastDataEventStream : IEventStreamAccumulatorControl, IEventStreamAccumulatorOutput
    {
        public PastDataEventStream(IList<EventStreamData> events)
        {
            Events = events ?? new List<EventStreamData>();
        }

        public IList<EventStreamData> Events { get; }
        public void StartAccumulating() { }
        public void StopAccumulating() { }
        public void Reset() { }
        public event EventHandler<EventStreamData> OnEventData;
    }
}
