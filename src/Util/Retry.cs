using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galroza.Util
{
    public static class Retry
    {
        /// <summary>
        ///     Calls <paramref name="attempt" /> until it returns true, at most <see cref="RetryOptions.NumTries" /> times,
        ///     waiting <see cref="RetryOptions.RetryInterval" /> between tries. An exception counts as a failed try.
        /// </summary>
        /// <returns>True as soon as one try returns true; false when every try failed or the token was cancelled.</returns>
        public static async Task<bool> UntilTrue(Func<Task<bool>> attempt, RetryOptions options = null, CancellationToken cancellationToken = default)
        {
            // Default builds a new instance on each read: 5 tries, 1 second apart.
            options ??= RetryOptions.Default;
            // NumTries of zero or less makes no try and returns false (or default below).
            for (var tryNumber = 1; tryNumber <= options.NumTries; tryNumber++)
            {
                // Cancellation is checked only between tries. The token is not passed to attempt,
                // so a running try is not interrupted.
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                try
                {
                    if (await attempt().ConfigureAwait(false))
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged and the loop goes on. No exception is rethrown,
                    // not even the last one.
                    Console.WriteLine($"Try {tryNumber} of {options.NumTries} failed: {ex.Message}");
                }

                // There is no wait after the last try. A cancelled wait ends the retries at once.
                if (tryNumber < options.NumTries && !await WaitBeforeNextTry(options, cancellationToken).ConfigureAwait(false))
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        ///     Calls <paramref name="attempt" /> until it returns without throwing, at most <see cref="RetryOptions.NumTries" />
        ///     times, waiting <see cref="RetryOptions.RetryInterval" /> between tries.
        /// </summary>
        /// <returns>The first result that came back without an exception; default when every try threw or the token was cancelled.</returns>
        public static async Task<T> UntilNoException<T>(Func<T> attempt, RetryOptions options = null, CancellationToken cancellationToken = default)
        {
            options ??= RetryOptions.Default;
            for (var tryNumber = 1; tryNumber <= options.NumTries; tryNumber++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return default;
                }

                try
                {
                    // attempt runs on the calling thread. A successful try that returns default(T)
                    // looks the same to the caller as total failure.
                    return attempt();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Try {tryNumber} of {options.NumTries} failed: {ex.Message}");
                }

                if (tryNumber < options.NumTries && !await WaitBeforeNextTry(options, cancellationToken).ConfigureAwait(false))
                {
                    return default;
                }
            }

            return default;
        }

        private static async Task<bool> WaitBeforeNextTry(RetryOptions options, CancellationToken cancellationToken)
        {
            try
            {
                // When the token fires, Task.Delay throws TaskCanceledException, which is turned
                // into false below.
                await Task.Delay(options.RetryInterval, cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch (TaskCanceledException)
            {
                return false;
            }
        }
    }
}
