using System.Threading.Tasks;

namespace Galroza.Util
{
    public static class IgnoreCompilerWarnings
    {
        /// <summary>
        ///     Lets a task run on without being awaited; its exception, if any, is observed so it is not rethrown later.
        /// </summary>
        public static void IgnoreAwaitWarning(Task task)
        {
            // Reading Exception in an OnlyOnFaulted continuation marks the fault as observed.
            // Success or cancellation adds nothing, and null is ignored.
            task?.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
