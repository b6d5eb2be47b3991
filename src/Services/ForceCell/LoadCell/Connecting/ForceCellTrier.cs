using System;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.Logging;
using Newtonsoft.Json;

namespace Galroza.Services.ForceCell.LoadCell.Connecting
{
    /// <summary>
    /// FC detection logic is a mess right now as we have some LoadCell hardware that 2 generations of
    /// Xbee communications board interfacing with it.  This class attempts to align a <see cref="DataSource"/> object
    /// with a read and parse strategy that works by trying some things and seeing what works.
    /// This class depends upon the Command oriented (Laurel) protocol by default, but will
    /// attempt to use a slightly older ("Level3Rev2") strategy if it is available.  The <see cref="TryForceCell(string, IProgress{string})"/>
    /// method does the "find one load cell device to connect to" job.
    ///
    /// This class requires awareness of 2 states:
    /// 1.  The found state: If we determine that the data source / Read Strategy is correct (the capability summary
    ///     will capture this once we feel really good about it).
    /// 2.  The device needs pairing state: This happens when the thing returned some kind of indication that the device
    ///     isn't paired to this system, but other ones appear to have paired properly.
    /// </summary>
    public class ForceCellTrier : LoggerAwareBase
    {
        private readonly DataSourceState _dataSources;
        private readonly bool _tryLevel3;
        private readonly HardwareLogger _opsLogger;

        public ForceCellTrier(DataSourceState dataSources, IJankLogger logger, bool tryLevel3, HardwareLogger opsLogger) :
            base(logger)
        {
            _dataSources = dataSources;
            _tryLevel3 = tryLevel3;
            _opsLogger = opsLogger;
        }

        /// <summary>
        /// Laurel is tried first, then Level3 only when enabled, both on the same opened source. On
        /// success the source stays open inside the result. When opening fails, CloseSource is not
        /// called.
        /// </summary>
        public async Task<HardwareFindResult<IForceCellReader>> TryForceCell(string sourceIdentifier,
            IProgress<string> progress)
        {
            progress.Report("Opening Connection...");
            _opsLogger.ReadSourceConnectStart(sourceIdentifier);

            // Step 0.  First attempt to open the source we are talking about
            var (dataSource, e0) = await _dataSources.TryOpenSource(sourceIdentifier, HardwarePiece.LoadCell,
                Logger, _opsLogger).ConfigureAwait(true);
            if (e0 != null)
            {
                _opsLogger.ReadSourceConnectFailed(sourceIdentifier, "Failed to open after several retries.");
                return HardwareFindResultFactory.CreateNotFoundResult<IForceCellReader>(
                    new HardwareConnectorSourcePair(sourceIdentifier, HardwarePiece.LoadCell, HardwareFormat.NotSpecified),
                    ConnectivityAttemptStatus.CouldNotOpen, e0, dataSource);
            }

            // Step 1.  Modern Discipline, Build a list of builders we need to try to find a load cell
            // that will work for us.
            if (_tryLevel3)
            {
                progress.Report("Determining Hardware Revision (1 of 2)...");
            }
            else
            {
                progress.Report("Attempting to detect load cell...");
            }

            // Step 2.  Iterate through each of these builders until we find something.
            var result = await PerformReadAttempts(
                new HardwareConnectorSourcePair(sourceIdentifier, HardwarePiece.LoadCell, HardwareFormat.Laurel),
                dataSource, HardwareFindResultFactory.MakeLaurelCommandReader).ConfigureAwait(true);
            if (result.Found)
            {
                _opsLogger.ReadSourceConnectSucceeded(sourceIdentifier,
                    ParseBoardTypeFromReaderIdentifier(result.Hardware.ReaderIdentifier));
                return result;
            }

            // Level3 is built only after all four Laurel read attempts have failed.
            if (_tryLevel3)
            {
                progress.Report("Determining Hardware Revision (2 of 2)...");
                var level3Result = await PerformReadAttempts(
                    new HardwareConnectorSourcePair(sourceIdentifier, HardwarePiece.LoadCell, HardwareFormat.Level3),
                    dataSource, HardwareFindResultFactory.MakeLevel3Rev2Reader).ConfigureAwait(true);
                if (level3Result.Found)
                {
                    _opsLogger.ReadSourceConnectSucceeded(sourceIdentifier,
                        ParseBoardTypeFromReaderIdentifier(level3Result.Hardware.ReaderIdentifier));
                    return level3Result;
                }
            }

            progress.Report("Load cell detection failed...");
            _opsLogger.ReadSourceConnectFailed(sourceIdentifier,
                "Either no data was read off the device or the data read doesn't match a known communications board");
            // The source is closed only on this all-failed path; every found result keeps it open
            // for the caller.
            _dataSources.CloseSource(dataSource, HardwarePiece.LoadCell);
            return HardwareFindResultFactory.CreateNotFoundResult<IForceCellReader>(
                new HardwareConnectorSourcePair(sourceIdentifier, HardwarePiece.LoadCell, HardwareFormat.NotSpecified),
                ConnectivityAttemptStatus.InitializationFailed, new Exception(
                    "Either no data was read off the device or the data read doesn't match a known communications board"),
                dataSource);
        }

        /// <summary>
        /// Uses only the reader for the pair's stored format, with no fallback to another format.
        /// </summary>
        public async Task<HardwareFindResult<IForceCellReader>> TryForceCell(HardwareConnectorSourcePair pair,
            IProgress<string> progress)
        {
            progress.Report("Opening Connection...");
            _opsLogger.ReadSourceConnectStart(pair.DataSourceIdentifier);

            // Step 0.  First attempt to open the source we are talking about
            var (dataSource, e0) = await _dataSources.TryOpenSource(pair.DataSourceIdentifier, HardwarePiece.LoadCell,
                Logger, _opsLogger).ConfigureAwait(true);
            if (e0 != null)
            {
                _opsLogger.ReadSourceConnectFailed(pair.DataSourceIdentifier,
                    "Failed to open after several retries.");
                return HardwareFindResultFactory.CreateNotFoundResult<IForceCellReader>(
                    pair,
                    ConnectivityAttemptStatus.CouldNotOpen, e0, dataSource);
            }

            var builder = HardwareFindResultFactory.GetReaderBuilderFromFormat(pair.Format);

            progress.Report("Attempting to read data...");
            var result = await PerformReadAttempts(pair,
                dataSource, builder).ConfigureAwait(true);

            // Step 3.  If we've had 3 failures in a row, then we just fail at this and clear the source.
            if (!result.Found)
            {
                // By this point PerformReadAttempts has made four attempts, and its not-found
                // result is returned unchanged after the source is closed.
                progress.Report("Connect to exiting load cell source failed...");
                _opsLogger.ReadSourceConnectFailed(pair.DataSourceIdentifier,
                    "Either no data was read off the device or the data read doesn't match a known communications board");
                _dataSources.CloseSource(dataSource, HardwarePiece.LoadCell);
                return result;
            }

            _opsLogger.ReadSourceConnectSucceeded(pair.DataSourceIdentifier,
                ParseBoardTypeFromReaderIdentifier(result.Hardware.ReaderIdentifier));
            return result;
        }


        /// <summary>
        /// Builds one reader and calls ReadForce up to four times. Success needs DidRead and a
        /// force strictly between -50000 and 50000. No-data and out-of-range attempts wait 250 ms,
        /// while an exception retries immediately and flags the log.
        /// </summary>
        private async Task<HardwareFindResult<IForceCellReader>> PerformReadAttempts(
            HardwareConnectorSourcePair pair,
            IDataReadWriteSource dataReader,
            HardwareConnectorBuilder<IForceCellReader> builder)
        {
            var potentialForceCell = builder(dataReader, Logger);
            var tries = 0;
            Exception latestFailure;
            do
            {
                try
                {
                    // ReadForce is synchronous; Task.Run moves it off the calling context while it
                    // blocks on the source.
                    var intForce =
                        await Task.Run(() => potentialForceCell.ReadForce(CancellationToken.None)).ConfigureAwait(true);

                    if (!intForce.DidRead)
                    {
                        // Attempts are numbered 1 to 4 in the log.
                        AddLogLine($"[{dataReader.SourceDescription}] Attempt #{tries + 1} didn't work...");
                        await Task.Delay(250).ConfigureAwait(true);
                        latestFailure = new InitializationException(InitializationErrorType.NoDataRead);
                    }
                    else
                    {
                        if (intForce.ForceValue > -50000 && intForce.ForceValue < 50000)
                        {
                            AddLogLine($"[{dataReader.SourceDescription}] Data Source works!");
                            return HardwareFindResultFactory.CreateFoundResult(potentialForceCell.ReaderIdentifier,
                                potentialForceCell, pair, dataReader);
                        }

                        AddLogLine(
                            $"[{dataReader.SourceDescription} Read a number: {intForce.ForceValue} off the force cell, but it's too high or low.");


                        latestFailure = new InitializationException(InitializationErrorType.DataReturnedOutOfRange);

                        // Don't want to pound the source too much.
                        await Task.Delay(250).ConfigureAwait(true);
                    }
                }
                catch (Exception e)
                {
                    // Only the last failure survives into the not-found result; earlier ones
                    // appear only in the log.
                    latestFailure = e;
                    AddLogLine(
                        $"[{dataReader.SourceDescription}] Got an exception when trying to read the force cell data: {e.Message}");
                    MarkLogInteresting();
                }
            } // This is about as tight a loop as I want to allow...
            while (tries++ < 3);

            AddLogLine(
                $"[{dataReader.SourceDescription}] Data reader failed after {tries} attempts to read force cell data.");
            return HardwareFindResultFactory.CreateNotFoundResult<IForceCellReader>(pair,
                ConnectivityAttemptStatus.InitializationFailed, latestFailure, dataReader);
        }

        /// <summary>
        /// "Prefix|Level3Rev2Reader:1" gives "Level3Rev2": it takes the text between the first two
        /// '|', cuts at ':', then cuts at "Reader". Input with no '|' comes back unchanged.
        /// </summary>
        public static string ParseBoardTypeFromReaderIdentifier(string readerIdentifier)
        {
            var startIndex = readerIdentifier.IndexOf("|", StringComparison.Ordinal);
            if (startIndex == -1)
            {
                return readerIdentifier;
            }

            var strippedString = readerIdentifier.Split('|')[1].Split(':')[0];

            var readerIndex = strippedString.IndexOf("Reader", StringComparison.Ordinal);
            return readerIndex == -1 ? strippedString : strippedString.Substring(0, readerIndex);
        }
    }
}
