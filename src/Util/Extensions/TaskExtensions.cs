using System;
using System.Threading.Tasks;

namespace Galroza.Util.Extensions
{
    public static class TaskExtensions
    {
        /// <summary>
        ///     Waits for the task at most <paramref name="timeout" />: (true, its result) when it finished in time,
        ///     (false, default) when it did not. A task that fails in time rethrows its exception.
        /// </summary>
        public static async Task<(bool ranWithinTimeout, T result)> RanWithinTimeout<T>(this Task<T> task, TimeSpan timeout)
        {
            // On timeout the task is neither cancelled nor awaited. It keeps running, and its
            // later result or fault is not observed here.
            var finished = await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false);
            if (finished != task)
            {
                return (false, default);
            }

            // The task has already completed, so this does not wait; it rethrows a fault or
            // cancellation.
            return (true, await task.ConfigureAwait(false));
        }
    }
}
