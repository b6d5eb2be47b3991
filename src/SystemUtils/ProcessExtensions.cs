/*
 * Extension methods for awaiting a process exit. The waits can be open-ended, cancellable or
 * bounded by a timeout, and one escalates from waiting, to closing the main window, to killing the
 * process.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Galroza.SystemUtils

{
    public static class ProcessExtensions
    {
        public static Task WaitForExitAsync(this Process process, CancellationToken cancellationToken = default(CancellationToken))
        {

            if (process.HasExited)
                return Task.FromResult(true);

            var tcs = new TaskCompletionSource<object>();
            // Exited is raised only when this is true. TrySetResult and TrySetCanceled let exit
            // and cancellation race without throwing.
            process.EnableRaisingEvents = true;
            process.Exited += (sender, args) => tcs.TrySetResult(null);
            if (cancellationToken != default(CancellationToken))
                cancellationToken.Register(() => tcs.TrySetCanceled());

            return tcs.Task;
        }

        public static async Task<bool> WaitForExitAsync(this Process process, int milliSeconds)
        {
            if (process.HasExited) { return true; }

            // With no argument this calls the CancellationToken overload, which has no timeout.
            // The delay supplies the limit, and on timeout the process keeps running.
            Task exited = process.WaitForExitAsync();
            Task waited = Task.Delay(milliSeconds);

            if (exited == await Task.WhenAny(exited, waited))
            {
                return true;
            }

            return false;

        }
        public static async Task<bool> WaitGracefullyForProcessExit(this Process waitProcess)
        {

            if (waitProcess == null) { return true; }

            // Each stage waits for exit before escalating: 60 s to exit alone, 15 s after
            // CloseMainWindow, 15 s after Kill. The result tells whether the process ended within
            // those 90 s.
            if (await waitProcess.WaitForExitAsync(60000)) { return true; }

            waitProcess.CloseMainWindow();

            if (await waitProcess.WaitForExitAsync(15000)) { return true; }

            waitProcess.Kill();

            return await waitProcess.WaitForExitAsync(15000);

        }

    }

}
