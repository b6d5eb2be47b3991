/*
 * Wraps one WPF Dispatcher both to run actions on a dispatcher thread and to drive a timeout
 * timer. Actions run inline when the calling thread already has a dispatcher synchronization
 * context, and are otherwise marshalled to the wrapped dispatcher. The timer raises TimedOut after
 * each interval and then stops itself.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Galroza.Services.ForceCell.Interfaces;

namespace Galroza.Services.ForceCell.Wpf
{
    public class DispatcherUtils : IForceTimer, IUiThreadInvoker
    {
        private readonly Dispatcher _dispatcher;
        private readonly DispatcherTimer _timeoutTimer;

        // Tracks that the _timeoutTimer was started.
        private bool _started;

        public DispatcherUtils(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            _timeoutTimer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher);
            // The handler stops the timer after raising TimedOut, so the event does not repeat
            // every interval.
            _timeoutTimer.Tick += delegate
            {
                TimedOut?.Invoke(this, new EventArgs());
                _timeoutTimer.Stop();
            };
        }

        //-----------------
        // IUiThreadInvoker
        //-----------------

        public void InvokeOnUiThread(Action callToRun)
        {
            if (SynchronizationContext.Current is DispatcherSynchronizationContext)
            {
                callToRun();
            }
            else
            {
                _dispatcher.Invoke(callToRun);
            }
        }

        public Task InvokeOnUiThreadAsync(Action callToRun)
        {
            if (SynchronizationContext.Current is DispatcherSynchronizationContext)
            {
                callToRun();
                // An already-completed task lets awaiting callers continue without a dispatcher
                // hop.
                return Task.FromResult(true);
            }

            return _dispatcher.InvokeAsync(callToRun).Task;
        }

        //------------------------
        // IForceTimer Impl
        //------------------------

        public event EventHandler TimedOut;

        public void StartTimer()
        {
            // TimeoutInterval is read only here, so a new value applies from the next StartTimer.
            _timeoutTimer.Interval = TimeoutInterval;
            _timeoutTimer.Start();
            _started = true;
        }

        public TimeSpan TimeoutInterval { private get; set; }

        public void StopTimer()
        {
            _timeoutTimer.Stop();
            Console.WriteLine($"OK...TIMER IS STOPPED IS IT ENABLED?! {_timeoutTimer.IsEnabled}");
            _started = false;
        }

        public void ResetTimer()
        {
            // Stop then Start restarts the countdown from zero. A timeout leaves _started true, so
            // a later reset rearms the timer.
            _timeoutTimer.Stop();
            if (_started)
            {
                _timeoutTimer.Start();
            }
        }

        public bool IsRunning => _timeoutTimer.IsEnabled;
    }
}
