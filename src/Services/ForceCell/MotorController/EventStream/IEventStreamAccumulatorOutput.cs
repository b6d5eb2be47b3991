/*
 * Read side of the event accumulator: the collected events as a list, plus an event that carries
 * EventStreamData.
 */
using Galroza.Services.ForceCell.Model;
using System;
using System.Collections.Generic;

namespace Galroza.Services.ForceCell.MotorController.EventStream
{
	public interface IEventStreamAccumulatorOutput
	{
		IList<EventStreamData> Events { get; }

		event EventHandler<EventStreamData> OnEventData;
	}
}
