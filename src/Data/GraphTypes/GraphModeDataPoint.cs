/*
 * Carries one sample stamped with absolute wall-clock time: a double value, optional integer raw
 * and tared readings, and optional encoder and speed readings, each paired with a Has flag that
 * says whether the reading is present.
 */
using System;

namespace Galroza.Data.GraphTypes
{
    public struct GraphModeDataPoint
    {
        public double Value { get; set; }
        public int RawValue { get; set; }
        public bool HasRawValue { get; set; }
        public int TaredValue { get; set; }
        public bool HasTaredValue { get; set; }
        public DateTime Time { get; set; }

        public bool HasEncoder { get; set; }
        public double EncoderValue { get; set; }
        public bool HasSpeed { get; set; }
        public int SpeedValue { get; set; }
    }
}
