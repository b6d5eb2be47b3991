/*
 * Completes with the given value only after the delay, and resumes without the captured
 * synchronization context.
 */
using System;
using System.Threading.Tasks;

namespace Galroza.Util
{
    public static class TaskUtils
    {
        public static async Task<T> WaitAndReturn<T>(TimeSpan wait, T value)
        {
            await Task.Delay(wait).ConfigureAwait(false);
            return value;
        }
    }
}
