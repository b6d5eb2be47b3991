/*
 * Turns one Level3 Rev2 transmission of three comma-separated hex fields into a full result with
 * force, encoder position, speed state and speed, joining each field's debug text. Read errors
 * pass through unchanged, and cancellation or empty text becomes a cancellation result. Text
 * without the pattern is logged, marks the log interesting and becomes an InvalidFormat parse
 * error.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Galroza.Services.ForceCell.Jank;
using Newtonsoft.Json;

namespace Galroza.Services.ForceCell.Level3
{
    internal class Level3Rev2Parser : LoggerAwareBase, LoadCell.IForceParser
    {
        private int _nonRegexReads;
        /// <summary>
        /// Cap passed with _nonRegexReads to AddLogLine for pattern-failure lines.
        /// </summary>
        private const int MaxLogsPerType = 15;

        public Level3Rev2Parser(IJankLogger logger) : base(logger)
        {
            _nonRegexReads = 0;
            LogLinePrefix = "[Level3Rev2Parser]";
        }

        public LoadCell.ForceCellReadResult ParseForce(LoadCell.LoadCellReadResult readResult,
            CancellationToken token)
        {
            if (!readResult.WasSuccessful())
            {
                return LoadCell.ForceCellReadResult.FromReadError(readResult.Error, readResult.Diagnostics);
            }
            var readString = readResult.Result;

            // Unlike LaurelParser, the read error is checked before the token, and empty text
            // counts as a cancellation rather than a parse error.
            if (token.IsCancellationRequested || readString == string.Empty)
            {
                return LoadCell.ForceCellReadResult.FromCancellation();
            }

            // Matches anywhere in the text, and the leading and trailing semicolons are optional.
            // For example, "07D0,0400,05;" yields 07D0, 0400 and 05.
            var r = new Regex(@"\;?([0-9a-fA-F]{4}),([0-9a-fA-F]{4}),([0-9a-fA-F]{2})\;?");
            var result = r.Match(readString);
            if (!result.Success)
            {
                var reason =
                    $"Data read off the communications board does not match ForceCell pattern!  Raw Data that was read is: '{readString}'";
                AddLogLine(reason, ref _nonRegexReads, MaxLogsPerType);
                MarkLogInteresting();
                return LoadCell.ForceCellReadResult.FromParseError(LoadCell.ParseError.InvalidFormat, reason);
            }

            var (force, forceDebugMessage) = ParseForceNumber(result.Groups[1].Value);
            var (encoder, encoderDebugMessage) = ParseEncoderNumber(result.Groups[2].Value);
            var (speedState, speed, speedDebugMessage) = ParseSpeedNumber(result.Groups[3].Value);

            return LoadCell.ForceCellReadResult.FromFullResult(force, encoder, speedState, speed,
                forceDebugMessage + encoderDebugMessage + speedDebugMessage);
        }

        private static (bool, int, string) ParseSpeedNumber(string speedHexValue)
        {
            // Two hex digits give 0–255. Anything above 10 means no speed, so 0x0B (11) returns
            // (false, 0).
            var speedNumber = int.Parse(speedHexValue, System.Globalization.NumberStyles.HexNumber);
            var debugMessage = "[Speed Parsing] Read this string from the communications board: " + speedHexValue +
                               "\n" +
                               $"Parsed it as: {speedNumber}\n";

            if (speedNumber > 10)
            {
                debugMessage += $"Got a value indicating no speed: '{speedNumber}'!";
                return (false, 0, debugMessage);
            }

            // Values 0–10 scale to 0–100; for example, 05 gives 50.
            var realSpeed = speedNumber * 10;

            debugMessage += $"After Calculation, Speed Value is: {realSpeed}\n";

            return (true, realSpeed, debugMessage);
        }

        private static (double, string) ParseEncoderNumber(string encoderHexValue)
        {
            var encoderNumber = int.Parse(encoderHexValue, System.Globalization.NumberStyles.HexNumber);
            var debugMessage = "[Encoder Parsing] Read this string from the communications board: " + encoderHexValue +
                               "\n" +
                               $"Parsed it as: {encoderNumber}\n";

            // Four hex digits give 0–65535. For example, 0400 is 1024, which times 0.002255 is
            // 2.30912 and rounds to 2.309.
            var encoderValue = encoderNumber * 0.002255;

            encoderValue = Math.Round(encoderValue, 3, MidpointRounding.AwayFromZero);

            debugMessage += $"After Calculation, Encoder Value is: {encoderValue}\n";

            return (encoderValue, debugMessage);
        }

        private static (int, string) ParseForceNumber(string numberAsString)
        {
            // Read as unsigned hex, so force is 0–65535 and never negative; for example, 07D0 is
            // 2000.
            var forceNumber = int.Parse(numberAsString, System.Globalization.NumberStyles.HexNumber);
            var debugMessage = "[Force Parsing] Read this string from the communications board: " + numberAsString +
                               "\n" +
                               $"Parsed it as: {forceNumber}\n";

            return (forceNumber, debugMessage);
        }
    }
}
