/*
 * Turns a raw Laurel load-cell string into a whole-number force result. Cancellation, hardware
 * read errors, empty text and text that fails the pattern each become the matching
 * ForceCellReadResult error, and pattern failures are logged and mark the shared log interesting.
 */
using System.Text.RegularExpressions;
using System.Threading;
using System.Globalization;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.LoadCell;

namespace Galroza.Services.ForceCell.Laurel
{
    /// <summary>
    /// This class deals with the parsing the raw strings coming off of a
    /// load cell where the string format is like ("-1843.94").
    /// </summary>
    internal class LaurelParser : LoggerAwareBase, LoadCell.IForceParser
    {
        private int _nonRegexReads;

        public LaurelParser(IJankLogger logger) : base(logger)
        {
            LogLinePrefix = "[LaurelParser]";
        }

        public LoadCell.ForceCellReadResult ParseForce(LoadCell.LoadCellReadResult readResult,
            CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return LoadCell.ForceCellReadResult.FromCancellation();
            }

            // Only hardware errors stop here. A failed read with any other error falls through and
            // is judged by its Result text, which becomes a parse error below if empty.
            if (!readResult.WasSuccessful() && readResult.Error.IsHardwareError())
            {
                return LoadCell.ForceCellReadResult.FromReadError(readResult.Error, readResult.Diagnostics);
            }

            if (string.IsNullOrEmpty(readResult.Result))
            {
                return LoadCell.ForceCellReadResult.FromParseError(LoadCell.ParseError.InvalidFormat,
                    "Received an empty reading from Load Cell");
            }

            // The greedy .* makes group 1 the last sign or space that is followed by digits and a
            // dot, so "-1843.94" gives "-" and "1843". Text with no sign or space before the
            // digits, such as "1843.94", does not match.
            var r = new Regex(@".*([\+\- ])(\d+)\..*");
            var result = r.Match(readResult.Result);
            if (!result.Success)
            {
                var reason ="Data read off of communications board does not match ForceCell pattern!  Raw Data that was read is: '" +
                    readResult.Result + "'";
                AddLogLine(
                    reason, ref _nonRegexReads, MaxLogsPerType);
                MarkLogInteresting();
                return LoadCell.ForceCellReadResult.FromParseError(LoadCell.ParseError.InvalidFormat, reason);
            }

            var thrustSignCharacter = result.Groups[1].Value;

            var rawNumber = result.Groups[2].Value;

            // The fraction is dropped and only "-" makes the value negative, so "+1843.94" and "
            // 1843.94" both yield 1843.
            return LoadCell.ForceCellReadResult.FromLoadCellOnlyResult(
                thrustSignCharacter == "-"
                    ? int.Parse(thrustSignCharacter + rawNumber, CultureInfo.InvariantCulture)
                    : int.Parse(rawNumber, CultureInfo.InvariantCulture),
                "Read this as the sign: " + thrustSignCharacter + ", This as the number: " + rawNumber);
        }
    }
}
