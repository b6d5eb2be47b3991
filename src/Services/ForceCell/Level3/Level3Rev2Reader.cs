using System;
using System.Threading;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Jank;
using Newtonsoft.Json;

namespace Galroza.Services.ForceCell.Level3
{
    /// <summary>
    /// Splits the incoming characters into 13-character transmissions that each end in ';'. Until a
    /// ';' is found at a known position, the reader is not lined up and scans for one. After that
    /// it cuts fixed 13-character frames. Characters not yet used are carried into the next Read
    /// through _leftoversFromLastRead.
    /// </summary>
    internal class Level3Rev2Reader : BaseLoadCellReader
    {
        private string _leftoversFromLastRead = string.Empty;
        private bool _linedUp;
        private const int BytesPerTransmission = 13;
        private const char TransmissionSeparator = ';';
        /// <summary>
        /// Each message type has its own counter, passed to AddLogLine together with
        /// MaxLogsPerType.
        /// </summary>
        private int _invalidByteLogs;
        private int _nonSeparatorLogs;
        private int _linedUpLogs;
        private int _notLinedUpLogs;
        private int _linedUpNeedMoreBytesLogs;
        private int _extraBytesLogs;
        private int _numNotLinedUpAfterPreviouslyLinedUp;

        public Level3Rev2Reader(IDataReadWriteSource dataSource, IJankLogger logger) : base(dataSource, logger)
        {
            _linedUp = false;
            LogLinePrefix = "[Level3Rev2Reader]" + LogLinePrefix;
        }

        public override LoadCell.LoadCellReadResult Read(CancellationToken token)
        {
            if (!CanRead)
            {
                return LoadCell.LoadCellReadResult.FromError(LoadCell.ReadError.HardwareNotReady,
                    "Hardware isn't in a state to be read from.");
            }

            if (token.IsCancellationRequested)
            {
                // Cancellation returns an empty but successful result. LaurelParser checks the
                // token before it would reject an empty string.
                return LoadCell.LoadCellReadResult.FromResult(string.Empty);
            }

            // Here we build a test strategy based on whether we have line with transmission been detected
            if (!DataSource.HasData)
            {
                return LoadCell.LoadCellReadResult.FromError(LoadCell.ReadError.NoDataAvailable,
                    "No data available yet.");
            }

            var allDataRead = DataSource.ReadChunk();

            // Putting the carry-over in front rejoins a transmission that was split across two
            // reads.
            if (_leftoversFromLastRead.Length > 0)
            {
                allDataRead = _leftoversFromLastRead + allDataRead;
                _leftoversFromLastRead = string.Empty;
            }

            var totalBytes = allDataRead.Length;

            return !_linedUp
                ? AttemptLineUp(allDataRead)
                : ParseLinedUpChars(allDataRead, totalBytes);
        }

        private LoadCell.LoadCellReadResult ParseLinedUpChars(string allDataRead, int totalBytes)
        {
            // Here we get stuff that we can act on...
            // First things first, we may not have gotten the entire transmission in one read...so let's do something about that
            if (totalBytes < BytesPerTransmission)
            {
                // Hmm..should this ever happen?! Interesting near happen only behaviour...you are lined up, hardware is working
                // but you didn't read in the entire "thing".  Should be partial result.
                AddLogLine(
                    $"Lined up but data isn't read yet...only: {totalBytes} read...interesting...", ref _linedUpNeedMoreBytesLogs,
                    MaxLogsPerType);
                // The partial frame is kept whole so the next read can complete it.
                _leftoversFromLastRead = allDataRead;
                MarkLogInteresting();
                return LoadCell.LoadCellReadResult.FromError(LoadCell.ReadError.PartialRead,
                    $"Only {totalBytes} of {BytesPerTransmission} read.");
            }

            // This case is only logged. The first 13 characters are still used and the rest is
            // carried over; for example, 30 characters give one frame now and 17 kept for later.
            if (totalBytes > BytesPerTransmission && totalBytes % BytesPerTransmission != 0)
            {
                // Hmm..should probably never have extra bytes trailing on "lot changes".
                AddLogLine(
                    $"More than {BytesPerTransmission} bytes ({totalBytes}) read and not a multiple of {BytesPerTransmission}...interesting...",
                    ref _extraBytesLogs,
                    MaxLogsPerType);
                MarkLogInteresting();
            }

            // We've got >= 13 bytes...it's likely we've got the data already...
            var transmissionResult = allDataRead.Substring(0, BytesPerTransmission);
            // A frame counts only if its 13th character is the separator.
            if (transmissionResult.EndsWith(TransmissionSeparator.ToString()))
            {
                // we are lined up and we got a full set of transmission information starting with where
                // we are lined up.  Let's save the leftovers for the next read.
                _leftoversFromLastRead = allDataRead.Substring(BytesPerTransmission);
                // At most one frame is returned per Read, so any further frames wait in the
                // carry-over.
                return LoadCell.LoadCellReadResult.FromResult(transmissionResult);
            }

            // If we are here we have a problem - we are lined up, and let's say we got 15 bytes, and the 13th byte is not
            // the line.  We should really do a "line up" update in this case and let the next transaction do the "get everything
            // back".  This may very well be a case where our timeouts are too low, and the comm board is spitting bytes after the line first occurs.

            _linedUp = false;
            AddLogLine(
                $"Read in a group of bytes: '{transmissionResult}' that doesn't end in '{TransmissionSeparator}'.  Marking as not lined up...",
                ref _numNotLinedUpAfterPreviouslyLinedUp, MaxLogsPerType);
            MarkLogInteresting();
            // The same data is scanned again for a separator, starting from its first character.
            return AttemptLineUp(allDataRead);
        }

        private LoadCell.LoadCellReadResult AttemptLineUp(string allDataRead)
        {
            // Let's go looking for whether we can line this up...
            // Need to get to thirteen bytes...the last read should have had "the transmission" so let's try to figure out where that is...
            // Really we look for "something that ends in ; and has 13 bytes"...then we can go on our merry way...otherwise,
            // we throw it away, something went wrong

            // What if we don't get it all in a read and get the bytes split between reads?
            var totalBytes = allDataRead.Length;
            // Only the first 13 characters are scanned for ';'. With fewer than 13 characters
            // nothing is scanned and everything is carried over.
            if (totalBytes >= BytesPerTransmission)
            {
                var firstBytes = string.Empty;
                for (var i = 0; i < BytesPerTransmission; i++)
                {
                    var currentCharacter = allDataRead[i];
                    if (currentCharacter == -1)
                    {
                        AddLogLine(
                            $"Read a -1 byte.  Not supposed to happen!", ref _invalidByteLogs,
                            MaxLogsPerType);
                        MarkLogInteresting();
                        return LoadCell.LoadCellReadResult.FromError(LoadCell.ReadError.InvalidDataWasRead,
                            "Read a -1 byte.  Not supposed to happen!");
                    }

                    firstBytes += currentCharacter;
                    if (currentCharacter != TransmissionSeparator)
                    {
                        continue;
                    }

                    // We are lined up...
                    AddLogLine(
                        $"Lined up read data!  Read in: {i + 1} characters before considering it lined up...", ref _linedUpLogs,
                        MaxLogsPerType);
                    _linedUp = true;
                    // Hey cool, we are lined up..let's be done with all of this and get on our way...
                    var theRest = allDataRead.Substring(i + 1);

                    // Did we actually get the whole thinkgamajig, if not we need to get the whole thingamajig in the next read!
                    if (firstBytes.Length != BytesPerTransmission)
                    {
                        // The ';' came before the 13th character, so the characters up to it are a
                        // partial frame and are dropped. For example, a ';' at index 4 drops 5
                        // characters and the scan restarts on the rest. _linedUp is already true,
                        // so if fewer than 13 remain they are carried over and the next Read takes
                        // the lined-up path.
                        return AttemptLineUp(theRest);
                    }

                    // The ';' was the 13th character, so these 13 characters are a whole frame.
                    return LoadCell.LoadCellReadResult.FromResult(firstBytes);
                }

                AddLogLine(
                    $"Read {BytesPerTransmission} bytes and none of them were a '{TransmissionSeparator}'!  Read this in: '{firstBytes}'", ref _nonSeparatorLogs,
                    MaxLogsPerType);
                MarkLogInteresting();
                // No separator was found in the first 13 characters. Those are discarded, the rest
                // is carried over, and the reader stays not lined up.
                _leftoversFromLastRead = allDataRead.Substring(BytesPerTransmission);
                return LoadCell.LoadCellReadResult.FromError(LoadCell.ReadError.InvalidDataWasRead,
                    $"Read {BytesPerTransmission} bytes and none of them were a '{TransmissionSeparator}'!  Read this in: '{firstBytes}'"
                );
            }

            // Not lined up yet...
            _leftoversFromLastRead = allDataRead;
            AddLogLine(
                $"Not lined up yet...Read: {totalBytes} bytes...interesting...", ref _notLinedUpLogs,
                MaxLogsPerType);

            MarkLogInteresting();
            return LoadCell.LoadCellReadResult.FromError(LoadCell.ReadError.PartialRead,
                $"Not lined up yet...Read: {totalBytes} bytes...interesting...");
        }
    }
}
