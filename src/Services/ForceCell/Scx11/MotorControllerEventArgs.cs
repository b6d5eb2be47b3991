/*
 * Event data for a motor controller notification: the event type and an optional number, such as
 * the speed in inches per second sent with SpeedSet.
 */
using System;
using Galroza.Services.ForceCell.Model;

namespace Galroza.Services.ForceCell.Scx11
{
    public class MotorControllerEventArgs : EventArgs
    {
        public MotorControllerEventType EventType { get; }
        public double? AdditionalData { get; }

        public MotorControllerEventArgs(MotorControllerEventType eventType, double? additionalData = null)
        {
            EventType = eventType;
            AdditionalData = additionalData;
        }
    }
}
