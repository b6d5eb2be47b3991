using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Galroza.Util.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        ///     The selected value of the first item that does not match <paramref name="predicate" />, or default when every
        ///     item matches (or there are none).
        /// </summary>
        public static TResult SafeFirstNotMatching<T, TResult>(this IEnumerable<T> items, Func<T, bool> predicate, Func<T, TResult> selector)
        {
            // A null sequence is treated as empty and gives default.
            foreach (var item in items ?? Enumerable.Empty<T>())
            {
                if (!predicate(item))
                {
                    return selector(item);
                }
            }

            return default;
        }

        /// <summary>
        ///     The items in consecutive batches of at most <paramref name="batchSize" />, in their order.
        /// </summary>
        public static IEnumerable<List<T>> SplitIntoBatches<T>(this IEnumerable<T> items, int batchSize)
        {
            // With zero, every item lands in one batch. A negative size throws, but only once
            // enumeration starts.
            var batch = new List<T>(batchSize);
            foreach (var item in items)
            {
                batch.Add(item);
                if (batch.Count == batchSize)
                {
                    yield return batch;
                    // A new list each time, because the caller may still hold the one just
                    // yielded.
                    batch = new List<T>(batchSize);
                }
            }

            // The last batch may be shorter; an empty input yields no batch.
            if (batch.Count > 0)
            {
                yield return batch;
            }
        }

        /// <summary>
        ///     Runs <paramref name="body" /> for every item, at most <paramref name="maxDegreeOfParallelism" /> at a time,
        ///     and completes when all have completed.
        /// </summary>
        public static async Task ParallelForEachAsync<T>(this IEnumerable<T> items, int maxDegreeOfParallelism, Func<T, Task> body)
        {
            // Values below 1 are raised to 1; a count of 0 would block the first wait forever.
            using var throttle = new SemaphoreSlim(Math.Max(1, maxDegreeOfParallelism));
            var running = new List<Task>();
            foreach (var item in items)
            {
                // Each item waits for a free slot before its body starts, so no more than the
                // limit run at once.
                await throttle.WaitAsync().ConfigureAwait(false);
                running.Add(RunReleasing(item));
            }

            // Waits for every body, even after one has failed, then throws that failure.
            await Task.WhenAll(running).ConfigureAwait(false);

            // Being async, this captures even a body that throws at once, and it always frees the
            // slot.
            async Task RunReleasing(T item)
            {
                try
                {
                    await body(item).ConfigureAwait(false);
                }
                finally
                {
                    throttle.Release();
                }
            }
        }
    }
}
