/*
 * Drives a command-based load cell over an IDataReadWriteSource. Each attempt writes a read
 * command, waits for text ending in the current separator, and cuts out the last complete line;
 * short or dot-less text counts as partial. Read retries empty attempts up to ten times and then
 * returns a timeout error carrying the jank log and any port log. Until the first good reading, a
 * timeout or exception toggles the expected separator between \n and \r.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Jank;

namespace Galroza.Services.ForceCell.Laurel
{
    /// <summary>
    /// This class understands the different aspects of the Command-line oriented hardware
    /// and thus is the perfect match for the LaurelForceParser.  We don't expect the physical encoder,
    /// so don't read that at all.
    /// </summary>
    internal class LaurelCommandReader : BaseLoadCellReader
    {
        /// <summary>
        /// Per-message-type counters passed by ref to AddLogLine with MaxLogsPerType, so each kind
        /// of log line has its own limit.
        /// </summary>
        private int _numLostReadings;
        private int _numErrorReading;
        private int _numPreLineSwitch;
        private int _numLineSwitch;
        private int _numSuccessfulReads;
        private readonly Stopwatch _readStopWatch;
        private int _numTimedReads;
        /// <summary>
        /// Set after the first reading that passes every check; from then on SwitchNewLine returns
        /// without changing anything.
        /// </summary>
        private bool _successfullyRead;
        private int _numPartialReads;
        /// <summary>
        /// Starts as \n and is toggled to \r and back by SwitchNewLine while no reading has
        /// succeeded.
        /// </summary>
        private string _readingSeparator = "\n";

        public LaurelCommandReader(IDataReadWriteSource dataSource, IJankLogger logger) : base(dataSource, logger)
        {
            LogLinePrefix = "[LaurelCommandReader]" + LogLinePrefix;
            AddLogLine("Instantiating a Laurel Command-based Load Cell reader...");
            _readStopWatch = new Stopwatch();
        }

        public override LoadCell.LoadCellReadResult Read(CancellationToken token)
        {
            if (!CanRead)
            {
                return LoadCell.LoadCellReadResult.FromError(LoadCell.ReadError.HardwareNotReady,
                    "Hardware isn't ready to be read from.");
            }

            // Cancellation returns a successful result with empty text rather than an error.
            if (token.IsCancellationRequested)
            {
                return LoadCell.LoadCellReadResult.FromResult(string.Empty);
            }

            var rawString = PerformReadAttempt();

            // Ten attempts in all: one just above plus up to nine from the loop update. The first
            // pass skips the sleep, so a 1 ms pause comes before attempts 3 through 10, and the
            // loop stops as soon as an attempt returns text.
            for (var i = 1;
                string.IsNullOrEmpty(rawString) &&
                i < 10;
                rawString = PerformReadAttempt(), i++)
            {
                if (i <= 1) continue;

                Thread.Sleep(1);
            }


            // Reached only after ten empty attempts. The error text bundles the jank log and, for
            // a LoggingDataReadWriteSource, its port log lines; any other source contributes an
            // empty list.
            if (string.IsNullOrEmpty(rawString))
            {
                return LoadCell.LoadCellReadResult.FromError(LoadCell.ReadError.SingleReadTimedOut,
                    "Tried 10 different times to get a reading and lost the reading 10 TIMES IN A ROW." + "\n\n" +
                    "Logger Logs" + "\n\n" +
                    Logger.Log
                    + "\n\n" +
                    "Port Logs" + "\n\n" +
                    string.Join("\n", (DataSource as LoggingDataReadWriteSource)?.Log ?? new System.Collections.Generic.List<string>()));
            }


            return LoadCell.LoadCellReadResult.FromResult(rawString);
        }

        private string PerformReadAttempt()
        {
            // Each attempt sends the command first, so a retry requests a fresh reading instead of
            // only waiting again.
            DataSource.WriteData("*1B1" + "\r\n");
            var rawString = ReadFromSource();
            // Every failure path in ReadFromSource returns string.Empty, so this line is logged
            // for timeouts, partial reads, exceptions and an unreadable source alike.
            if (rawString == string.Empty)
            {
                AddLogLine("LOST A READING!  Waited 100ms for a reading after telling it to..and NOTHING",
                    ref _numLostReadings, MaxLogsPerType);
            }

            return rawString;
        }

        private string ReadFromSource()
        {
            if (!CanRead)
            {
                AddLogLine("Can't read from source...Returning empty...");
                return string.Empty;
            }

            try
            {
                _readStopWatch.Restart();
                // Returns whether the separator arrived, plus whatever text was read either way;
                // on a timeout that text is only logged, with \r and \n made visible.
                var (readComplete, rawResult) =
                    DataSource.ReadUntilExpected(_readingSeparator, 1, 100);
                _readStopWatch.Stop();
                if (!readComplete)
                {
                    AddLogLine("Reading timed out...Returning empty and switching newline character..." +
                               $"This was read though: {rawResult.Replace("\r", "\\r").Replace("\n", "\\n")}");
                    SwitchNewLine();
                    return string.Empty;
                }

                var rawStringTrueLength = rawResult.Length;
                AddLogLine(
                    $"Read in {rawStringTrueLength} bytes in: {_readStopWatch.ElapsedMilliseconds} ms",
                    ref _numTimedReads, MaxLogsPerType);

                _readStopWatch.Restart();

                // Leverage the fact that we know had things
                var lastEndOfLineIndex = rawResult.LastIndexOf(_readingSeparator, rawResult.Length,
                    StringComparison.InvariantCulture);
                string parsedString;
                // When the last separator sits at index 0 or is absent, the whole text is used
                // unchanged.
                if (lastEndOfLineIndex > 0) // skip over the first one!
                {
                    // This is what we think "the entire thing" is...it may be though a bit shy...
                    var firstEndOfLineIndex = rawResult.LastIndexOf(_readingSeparator, lastEndOfLineIndex - 1,
                        StringComparison.InvariantCulture);

                    // Takes the text from the separator before the last one (inclusive) up to the
                    // last one (exclusive). With \n and "\n-1843.94\n" the indexes are 0 and 9,
                    // giving "\n-1843.94". With no earlier separator the full text is kept.
                    parsedString = firstEndOfLineIndex == -1
                        ? rawResult
                        : rawResult.Substring(firstEndOfLineIndex,
                            lastEndOfLineIndex - firstEndOfLineIndex);
                }
                else
                {
                    parsedString = rawResult;
                }

                // Fewer than 8 characters counts as partial. The dot test looks at the whole raw
                // text, not at the cut line.
                if (parsedString.Length < 8 ||
                    !rawResult.Contains("."))
                {
                    AddLogLine(
                        $"Read a value believed to be partial: '{parsedString}'", ref _numPartialReads,
                        MaxLogsPerType);
                    _readStopWatch.Stop();
                    return string.Empty;
                }

                _readStopWatch.Stop();

                AddLogLine(
                    $"Pulled the value we need '{parsedString}' in {_readStopWatch.ElapsedMilliseconds} ms",
                    ref _numSuccessfulReads, MaxLogsPerType);

                _successfullyRead = true;
                return parsedString;
            }
            catch (Exception ex)
            {
                // The exception is logged and marks the log interesting only while under the cap.
                // The separator switch and the empty return happen every time, which lets Read
                // retry.
                if (_numErrorReading < MaxLogsPerType)
                {
                    AddLogLine(
                        $"Got an exception when trying to read from the data source: {ex.Message}" + "\r\n\r\n" +
                        ex.StackTrace, ref _numErrorReading, MaxLogsPerType);
                    MarkLogInteresting();
                }

                // One of these times a non-UTF-8 character will bubble up, so at these times we are going to see
                // if we've seen the \r, if we haven't, we are going to swap around our expectations.
                SwitchNewLine();
                return string.Empty;
            }
        }

        private void SwitchNewLine()
        {
            if (_successfullyRead)
            {
                // We've done at least one successful iteration, so we can assume we are done and we should not worry about the
                // new line.
                return;
            }

            var previousSeparator = _readingSeparator;
            AddLogLine("New Line for data source is: " +
                       BitConverter.ToString(Encoding.UTF8.GetBytes(previousSeparator)),
                ref _numPreLineSwitch, MaxLogsPerType);
            // Toggles between \n and \r, logging the old and new separators as hex bytes. Any
            // other value is left unchanged and marks the log interesting.
            switch (previousSeparator)
            {
                case "\n":
                    AddLogLine(
                        "Changing to \\r or: " +
                        BitConverter.ToString(Encoding.UTF8.GetBytes("\r")),
                        ref _numLineSwitch, MaxLogsPerType);
                    _readingSeparator = "\r";
                    break;
                case "\r":
                    AddLogLine(
                        "Changing it to \\n or: " +
                        BitConverter.ToString(Encoding.UTF8.GetBytes("\n")),
                        ref _numLineSwitch, MaxLogsPerType);
                    _readingSeparator = "\n";
                    break;
                default:
                    AddLogLine(
                        "Current New Line is not \\n or \\r...really weird...not going to crash, though...",
                        ref _numLineSwitch, MaxLogsPerType);
                    MarkLogInteresting();
                    break;
            }
        }
    }
}
