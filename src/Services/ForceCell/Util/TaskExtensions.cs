/*
 * Reports whether a task has not yet completed, faulted or been canceled.
 */
using System.Threading.Tasks;

namespace Galroza.Services.ForceCell.Util
{
    public static class TaskExtensions
    {
        public static bool IsStillRunning(this Task t)
        {
            return !t.IsCompleted && !t.IsFaulted && !t.IsCanceled;
        }
    }
}
