/*
 * Carries the outcome of one force-cell read as a value, with each static factory filling in a
 * consistent set of flags for one case: hardware error, parse error, full reading, force-only
 * reading, exception or cancellation. Callers branch on DidRead, HardwareError and Cancelled
 * instead of catching exceptions. Describe renders the numeric fields as three lines of text
 * through one shared, locked builder.
 */
using System;
using System.Text;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Util.Extensions;

namespace Galroza.Services.ForceCell.LoadCell
{
    public struct ForceCellReadResult : IReadResult
    {
        public ParseError ParseError { get; set; }
        internal ReadError ReadError { get; set; }

        public string Diagnostics { get; private set; }
        public bool DidRead { get; private set; }
        public bool HardwareError { get; private set; }

        public int ForceValue { get; private set; }
        public bool HasEncoder { get; private set; }
        public double EncoderValue { get; private set; }
        public bool Cancelled { get; private set; }
        public bool HasSpeed { get; private set; }
        public int SpeedValue { get; private set; }

        /// <summary>
        /// Marks a fault of the device or link itself, so HardwareError is true and DidRead is
        /// false; ParseError is not assigned and keeps its default.
        /// </summary>
        internal static ForceCellReadResult FromReadError(ReadError error, string diagnosticMessage)
        {
            return new ForceCellReadResult
            {
                DidRead = false,
                HardwareError = true,
                Cancelled = false,
                ForceValue = 0,
                HasEncoder = false,
                HasSpeed = false,
                ReadError = error,
                Diagnostics = diagnosticMessage
            };
        }

        /// <summary>
        /// Marks data that arrived but could not be interpreted; HardwareError stays false and
        /// ReadError is None, which is how callers tell this apart from a device fault.
        /// </summary>
        internal static ForceCellReadResult FromParseError(ParseError error, string diagnosticMessage)
        {
            return new ForceCellReadResult
            {
                DidRead = false,
                HardwareError = false,
                Cancelled = false,
                ForceValue = 0,
                HasEncoder = false,
                HasSpeed = false,
                ReadError = ReadError.None,
                ParseError = error,
                Diagnostics = diagnosticMessage
            };
        }

        internal static ForceCellReadResult FromFullResult(int forceValue, double encoderValue, bool hasSpeed, int speedValue, string diagnostics)
        {
            return new ForceCellReadResult
            {
                DidRead = true,
                HasSpeed = hasSpeed,
                HasEncoder = true,
                EncoderValue = encoderValue,
                SpeedValue = speedValue,
                ForceValue = forceValue,
                HardwareError = false,
                Cancelled = false,
                ReadError = ReadError.None,
                ParseError = ParseError.None,
                Diagnostics = diagnostics
            };
        }

        /// <summary>
        /// A force-only reading leaves HasEncoder and HasSpeed false, so EncoderValue and
        /// SpeedValue keep their default of zero.
        /// </summary>
        internal static ForceCellReadResult FromLoadCellOnlyResult(int forceValue, string diagnostics)
        {
            return new ForceCellReadResult
            {
                DidRead = true,
                HasSpeed = false,
                HasEncoder = false,
                ForceValue = forceValue,
                HardwareError = false,
                Cancelled = false,
                ReadError = ReadError.None,
                ParseError = ParseError.None,
                Diagnostics = diagnostics
            };
        }

        internal static ForceCellReadResult FromException(Exception e)
        {
            // A HardwareReadingException already carries a specific ReadError and message, so both
            // pass through unchanged; any other exception becomes ExceptionWhenReading with its
            // message, a blank line and the NiceLog text.
            var hardwareException = e as HardwareReadingException;
            if (hardwareException != null)
            {
                return FromReadError(hardwareException.Error, hardwareException.Message);
            }

            return FromReadError(ReadError.ExceptionWhenReading, e.Message + "\n\n" + e.NiceLog());
        }

        internal static ForceCellReadResult FromCancellation()
        {
            // Only Cancelled is set, so a cancelled read counts as neither a hardware fault nor a
            // parse failure.
            return new ForceCellReadResult
            {
                DidRead = false,
                Cancelled = true,
                HasSpeed = false,
                HasEncoder = false,
                ForceValue = 0,
                HardwareError = false,
                ReadError = ReadError.None,
                ParseError = ParseError.None,
                Diagnostics = "Reading Cancelled"
            };
        }
    }

    public static class ForceCellReadResultExtensions
    {
        /// <summary>
        /// This one builder is reused by every Describe call rather than allocating one per call;
        /// the lock keeps concurrent callers from clearing or appending to it at the same time.
        /// </summary>
        private static readonly StringBuilder DescribeBuilder = new StringBuilder(500);
        private static readonly object Lock = new object();

        public static string Describe(this ForceCellReadResult result)
        {
            lock (Lock)
            {
                // Setting the length to zero drops the previous call's text; ToString copies the
                // contents out before the lock is released.
                DescribeBuilder.Length = 0;

                DescribeBuilder.AppendLine($"Force: {result.ForceValue}");
                // Values print even when the flag is No, so a force-only result shows "Encoder? No
                // (0.00)".
                DescribeBuilder.AppendLine($"Encoder? {result.HasEncoder.ToYesNo()} ({result.EncoderValue:F2})");
                DescribeBuilder.AppendLine($"Speed? {result.HasSpeed.ToYesNo()} ({result.SpeedValue})");

                return DescribeBuilder.ToString();
            }
        }

        private static string ToYesNo(this bool boolValue) => boolValue ? "Yes" : "No";
    }
}
