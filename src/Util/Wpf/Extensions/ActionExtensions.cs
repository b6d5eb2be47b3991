using System;
using System.Threading.Tasks;
using System.Windows;

namespace Galroza.Util.Wpf.Extensions
{
    public static class ActionExtensions
    {
        /// <summary>
        ///     Runs the action on the application's UI thread. Called on that thread with
        ///     <paramref name="runNowWhenOnDispatcher" /> true, it runs at once; otherwise it is queued on the dispatcher.
        ///     Without a WPF application (tools, tests) it runs at once on the calling thread.
        /// </summary>
        /// <returns>A task that completes when the action has run.</returns>
        public static Task RunOnDispatcherAsync(this Action action, bool runNowWhenOnDispatcher = true)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // With runNowWhenOnDispatcher false, the action is queued even on the UI thread, so it
            // runs after the current work.
            if (dispatcher == null || (runNowWhenOnDispatcher && dispatcher.CheckAccess()))
            {
                // On this path an exception from the action reaches the caller directly, not
                // through the task.
                action();
                return Task.CompletedTask;
            }

            return dispatcher.InvokeAsync(action).Task;
        }
    }
}
