/*
 * Holds one sample whose time is an offset from the start of its series, with optional raw, tared,
 * encoder and speed readings. Direction is left out of JSON, so a deserialized point reads
 * NotSetYet.
 */
using System;
using Newtonsoft.Json;

namespace Galroza.Data.GraphTypes
{
    public struct TimeSpanDataPoint
    {
        public double Value { get; set; }
        public double RawValue { get; set; }
        public bool HasRawValue { get; set; }
        public double TaredValue { get; set; }
        public bool HasTaredValue { get; set; }
        public TimeSpan Time { get; set; }

        public double EncoderValue { get; set; }
        public bool HasEncoder { get; set; }
        public int SpeedValue { get; set; }
        public bool HasSpeed { get; set; }

        [JsonIgnore]
        public Direction Direction { get; set; }

        /// <summary>
        /// True only when value, time, encoder, speed and direction are all zero or unset; raw and
        /// tared readings and their flags are not checked.
        /// </summary>
        public bool IsDefault()
        {
            return Value == 0.0 && Time.Ticks == 0L && (EncoderValue == 0.0 && !HasEncoder && !HasSpeed) &&
                   Direction == Direction.NotSetYet && SpeedValue == 0;
        }
    }
}
