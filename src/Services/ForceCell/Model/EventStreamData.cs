/*
 * Records one motor controller event as a mutable value type holding its time, its event type and
 * an optional number.
 */
using System;

namespace Galroza.Services.ForceCell.Model
{
    public struct EventStreamData
    {
        public EventStreamData(DateTime time, MotorControllerEventType type, double? additionalData = null)
        {
            Time = time;
            Type = type;
            AdditionalData = additionalData;
        }

        public DateTime Time { get; set; }

        public MotorControllerEventType Type { get; set; }

        /// <summary>
        /// Stays null when the constructor gets no third argument.
        /// </summary>
        public double? AdditionalData { get; set; }
    }
}
