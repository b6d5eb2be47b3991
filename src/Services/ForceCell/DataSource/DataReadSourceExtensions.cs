/*
 * Line-oriented helpers over a read/write source. Commands go out terminated with CRLF. Replies
 * are collected by polling ReadChunk and appending each chunk until a marker string appears or a
 * time limit passes. The Throwing variants turn a timed-out read into a TimeoutException naming
 * the source and the marker.
 */
using System;
using System.Linq;
using System.Threading;

namespace Galroza.Services.ForceCell.DataSource
{
    public static class DataReadSourceExtensions
    {
        public static void WriteCommand(this IDataReadWriteSource source, string command)
        {
            source.WriteData(command + "\r\n");
        }

        private static bool HasntTimedOut(DateTime startTime, int actualTimeout)
        {
            return (DateTime.Now - startTime) < TimeSpan.FromMilliseconds(actualTimeout);
        }
        /// <summary>
        /// Polls every sleepTime ms (default 1) for up to actualTimeout ms (default 1000); on
        /// timeout it still returns the text read so far, paired with false.
        /// </summary>
        internal static (bool,string) ReadUntilExpected(this IDataReadWriteSource source, string expected, int sleepTime = 1, int actualTimeout = 1000)
        {
            var allRead = source.ReadChunk();
            var startTime = DateTime.Now;
            while (!allRead.Contains(expected) && HasntTimedOut(startTime, actualTimeout))
            {
                Thread.Sleep(sleepTime);
                allRead += source.ReadChunk();
            }

            return HasntTimedOut(startTime, actualTimeout) ? (true, allRead) : (false, allRead);
        }
        
        /// <summary>
        /// Same polling with a 3 ms default sleep, succeeding when either marker appears; minWait
        /// keeps reading for at least 50 ms even when a marker is already in the first chunk, so
        /// trailing output is gathered too.
        /// </summary>
        internal static (bool, string) ReadUntilEitherExpected(this IDataReadWriteSource source, string expected1, string expected2, int sleepTime = 3, int actualTimeout = 1000, int minWait = 50)
        {
            var allRead = source.ReadChunk();
            var startTime = DateTime.Now;
            var expectedBits = new[] {expected1, expected2};
            var readCounter = 1;
            while ((!expectedBits.Any(n => allRead.Contains(n)) && HasntTimedOut(startTime, actualTimeout)) || HasntTimedOut(startTime, minWait))
            {
                Thread.Sleep(sleepTime);
                allRead += source.ReadChunk();
                Console.WriteLine($"Just Performed Read #{readCounter}");
                readCounter += 1;
            }

            if (expectedBits.Any(n => allRead.Contains(n)))
            {
                return (true, allRead);
            }

            // The loop only exits without a marker once the limit has passed, so a miss yields
            // null text rather than the partial read that ReadUntilExpected returns.
            return HasntTimedOut(startTime, actualTimeout) ? (true, allRead) : (false, null);
        }

        /// <summary>
        /// Uses the default 1 ms poll and 1000 ms limit; the returned text can include data read
        /// after the marker.
        /// </summary>
        internal static string ThrowingReadUntilExpected(this IDataReadWriteSource dataSource, string expected)
        {
            var (success, allRead) = dataSource.ReadUntilExpected(expected);
            if (!success)
            {
                throw new TimeoutException($"Timed out waiting to read: '{expected}' from: {dataSource.SourceDescription}");
            }

            return allRead;
        }

        internal static string ThrowingReadUntilEitherExpected(this IDataReadWriteSource dataSource, string expected1, string expected2)
        {
            var (success, allRead) = dataSource.ReadUntilEitherExpected(expected1, expected2);
            if (!success)
            {
                throw new TimeoutException($"Timed out waiting to read: '{expected1}' or '{expected2}' from: {dataSource.SourceDescription}");
            }

            return allRead;
        }
    }
}
