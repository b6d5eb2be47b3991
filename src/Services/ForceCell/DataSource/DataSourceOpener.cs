/*
 * Opens a data source with bounded retries. Each attempt runs the source's Open on the thread pool
 * under a 15-second limit and reports progress to both the general logger and the hardware ops
 * logger. PerformOpening makes one attempt plus up to three retries 250 ms apart. It returns
 * success or the last attempt's exception instead of throwing, and it catches only
 * NeedsInterventionException, which it logs and rethrows.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.Logging;
using Galroza.Util.Extensions;

namespace Galroza.Services.ForceCell.DataSource
{
    internal static class DataSourceOpener
    {
        internal static async Task<(bool, Exception)> PerformOpening(IJankLogger logger, IDataReadSource dataReader, HardwareLogger opsLogger)
        {
            logger?.AddLog($"[{dataReader.SourceDescription}] Trying Data Source: {dataReader.SourceDescription}");
            try
            {
                // The first flag, whether the attempt finished in time, is ignored here; a hang
                // shows up as canOpen false with a TookTooLongToOpenException.
                var (_, canOpen, openError) = await TryOpeningPort(logger, dataReader, opsLogger).ConfigureAwait(true);
                var openTries = 0;
                // Worst case is four attempts: 4 × 15 s plus 3 × 250 ms delays, about 60.75 s.
                while (openTries < 3 && !canOpen)
                {
                    logger?.AddLog($"[{dataReader.SourceDescription}] {dataReader.LastError}");
                    logger?.AddLog($"[{dataReader.SourceDescription}] Failed opening the data reader.  Going to try again...maybe it's a fleeting error like an 'Access Denied' error.");
                    await Task.Delay(250).ConfigureAwait(true);
                    (_, canOpen, openError) = await TryOpeningPort(logger, dataReader, opsLogger).ConfigureAwait(true);
                    openTries += 1;
                }

                if (!canOpen)
                {
                    logger?.AddLog($"Failed opening the data source after {openTries} tries...interesting...");
                    // openError is the exception from the last attempt only.
                    return (false, openError);
                }

                logger?.AddLog($"Data Reader: {dataReader.SourceDescription} opened.  Attempting to read force cell data from it.");
                return (true, null);
            }
            catch (NeedsInterventionException e)
            {
                logger?.AddLog($"Got a message that we need user intervention: {e.Message}");
                throw;
            }
        }

        private static async Task<(bool firedIt, bool openedPort, Exception exception)> TryOpeningPort(IJankLogger logger, IDataReadSource dataReader, HardwareLogger opsLogger)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            opsLogger.ReadSourceOpenStart(dataReader);
            // The elapsed time logged below covers the whole bounded wait, including the ops
            // logger's start call.
            var (ranWithinTimeout, (itWorked, error)) = await Task.Run(() => dataReader.Open()).RanWithinTimeout(TimeSpan.FromSeconds(15)).ConfigureAwait(true);
            stopwatch.Stop();
            if (!ranWithinTimeout)
            {
                logger?.MarkInteresting();
                opsLogger.ReadSourceOpenFailed(dataReader, $"Open call hung for {stopwatch.Elapsed.TotalSeconds:F2}");
                logger?.AddLog($"[{dataReader.SourceDescription}] Data reader open call hung for {stopwatch.Elapsed.TotalSeconds:F2} seconds");
                // firedIt false together with openedPort false marks the hang for the caller.
                return (false, false, new TookTooLongToOpenException());
            }

            if (itWorked)
            {
                opsLogger.ReadSourceOpenSucceeded(dataReader);
                logger?.AddLog($"[{dataReader.SourceDescription}] Data reader opened in {stopwatch.Elapsed.TotalSeconds:F2} seconds");
            }
            else
            {
                // On an ordinary failure the source's LastError goes to the ops logger, and the
                // error from Open is passed back unchanged.
                opsLogger.ReadSourceOpenFailed(dataReader, dataReader.LastError);
            }

            return (true, itWorked, error);
        }
    }
}
