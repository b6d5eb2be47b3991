using System;
using System.Threading.Tasks;
using System.Timers;
using Galroza.Services.ForceCell.Interfaces;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.Orchestrator;
using Timer = System.Timers.Timer;

namespace Galroza.Services.ForceCell
{
    /// <summary>
    /// The purpose of this class is to allow UI updates to occur in the console.
    /// </summary>
    public class ConsoleUiThreadInvoker : IUiThreadInvoker, IForceTimer
    {
        private readonly Timer _timer;
        private static ConsoleUiThreadInvoker _instance;

        public ConsoleUiThreadInvoker()
        {
            _timer = new Timer();
            // System.Timers.Timer auto-resets by default, so TimedOut is raised on a thread-pool
            // thread after every interval until StopTimer is called.
            _timer.Elapsed += (sender, args) => TimedOut?.Invoke(this, EventArgs.Empty);
        }

        public void InvokeOnUiThread(Action callToRun)
        {
            callToRun();
        }

        public Task InvokeOnUiThreadAsync(Action callToRun)
        {
            return Task.Run(callToRun);
        }

        /// <summary>
        /// Created lazily on first access and then reused by every later caller of Instance and
        /// Build.
        /// </summary>
        public static ConsoleUiThreadInvoker Instance => _instance ?? (_instance = new ConsoleUiThreadInvoker());

        public static IReadingOrchestrator Build<TResult>(IHardwareStats<TResult> hwStats, bool buildAsyncOrchestrator, IJankLogger logger) where TResult : IReadResult
        {
            return new AsyncLoopReadingOrchestrator<TResult>(Instance, Instance, hwStats, logger);
        }

        public event EventHandler TimedOut;

        /// <summary>
        /// NOTE: This must be set BEFORE starting the timer
        /// </summary>
        public TimeSpan TimeoutInterval { private get; set; }

        public void StartTimer()
        {
            // TimeoutInterval is copied into the timer only here. A zero or negative TimeSpan
            // makes the Interval setter throw ArgumentException.
            _timer.Interval = TimeoutInterval.TotalMilliseconds;
            _timer.Start();
        }

        public void StopTimer()
        {
            _timer.Stop();
        }

        public void ResetTimer()
        {
            // Stop followed by Start restarts the countdown from a full interval. It uses the
            // Interval last applied by StartTimer, not any newer TimeoutInterval value.
            _timer.Stop();
            _timer.Start();
        }

        public bool IsRunning => _timer.Enabled;
    }
}
