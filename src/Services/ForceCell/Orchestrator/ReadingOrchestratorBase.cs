/*
 * Wraps one IHardwareStats source with a read timeout watchdog for subclasses that run the read
 * loop. Start copies TimeoutInterval into the timer, subscribes to it and starts it, so the
 * interval must be set before Start. Each successful DoReading resets the timer and records the
 * read time. If the timer fires while running, TimedOut is raised on the UI thread with that time
 * and the timer is stopped. OnNotifyException logs a failure and raises OnException.
 */
using Galroza.Services.ForceCell.Interfaces;
using Galroza.Services.ForceCell.Jank;
using Galroza.Util.Extensions;
using Galroza.Util.NotifyException;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galroza.Services.ForceCell.Orchestrator
{

    public class ReadingOrchestratorBase<TResult> : ITimeoutAware, IReadingOrchestrator, IExceptionHappened, IDisposable where TResult : IReadResult
    {
        private IHardwareStats<TResult> HwStats { get; }

        /// <summary>
        /// How long to wait during onscreen activity before just calling it quits and telling the user to go pound sand
        /// if they still want to track the breaking strength of their $4.99 keychain or what have you.
        /// </summary>
        public TimeSpan TimeoutInterval { private get; set; } = TimeSpan.FromSeconds(5d);
        /// <summary>
        /// Options passed to RaiseConditionally when handling a timeout itself throws. Other
        /// failures are raised directly.
        /// </summary>
        private readonly ConditionallyNotifyOptions _timedOutFailureOptions = new ConditionallyNotifyOptions(5);

        private readonly IForceTimer _timeoutTimer;
        private readonly IJankLogger _logger;
        private DateTime _lastRead;
        private readonly IUiThreadInvoker _uiInvoker;

        protected ReadingOrchestratorBase(IUiThreadInvoker invoker, IForceTimer timer, IHardwareStats<TResult> hwStats, IJankLogger logger)
        {
            HwStats = hwStats;
            _uiInvoker = invoker;
            _timeoutTimer = timer;
            _logger = logger;
        }

        public event EventHandler<ReadTimeoutEventArgs> TimedOut;

        /// <summary>
        /// Removing the handler before adding it keeps a single subscription when Start is called
        /// more than once.
        /// </summary>
        public virtual void Start()
        {
            _timeoutTimer.TimeoutInterval = TimeoutInterval;
            _timeoutTimer.TimedOut -= ReadingTimedOut;
            _timeoutTimer.TimedOut += ReadingTimedOut;
            StartTimeoutTimer();
        }

        public virtual void Stop()
        {
            StopTimeoutTimer();
        }

        /// <summary>
        /// An async void handler, so any exception is caught here because none can reach the
        /// caller.
        /// </summary>
        private async void ReadingTimedOut(object sender, EventArgs e)
        {
            try
            {
                // A timer event that arrives after Stop is ignored.
                if (!_timeoutTimer.IsRunning)
                {
                    return;
                }
                await InvokeOnUiThreadAsync(() =>
                {
                    TimedOut?.Invoke(this,  new ReadTimeoutEventArgs() { LastGoodRead = _lastRead });
                    // The timer stops after firing, so one stall gives one TimedOut until the
                    // timer is started again.
                    _timeoutTimer.StopTimer();
                });
            }
            catch (Exception ex)
            {
                OnException.RaiseConditionally<NotifyExceptionEventArgs, ReadingOrchestratorBase<TResult>>(this, () => new NotifyExceptionEventArgs("Got an exception trying to process a read timeout", ex), _timedOutFailureOptions);
            }
        }

        protected Task InvokeOnUiThreadAsync(Action callToRun)
        {
            return _uiInvoker.InvokeOnUiThreadAsync(callToRun);
        }

        protected void TallyReadingResults()
        {
            HwStats.Tally();
        }

        /// <summary>
        /// Only reads with DidRead reset the watchdog, so a run of cancelled or failed reads still
        /// ends in a timeout.
        /// </summary>
        protected TResult DoReading(CancellationToken cancellationToken)
        {
            var readResult = HwStats.Read(cancellationToken);

            if (readResult.DidRead)
            {
                _timeoutTimer.ResetTimer();
                _lastRead = DateTime.Now;
            }

            return readResult;
        }

        private void StartTimeoutTimer()
        {
            _timeoutTimer.StartTimer();
        }

        private void StopTimeoutTimer()
        {
            _timeoutTimer.StopTimer();
        }
        protected void OnNotifyException(string subject, Exception e)
        {
            _logger.AddLog("NOTIFYING OF AN EXCEPTION FROM ORCHESTRATOR: " + subject + " / " + e.Message);
            OnException?.Invoke(this, new NotifyExceptionEventArgs(subject, e));
        }

        public event EventHandler<NotifyExceptionEventArgs> OnException;

        /// <summary>
        /// Dispose only detaches the timeout handler and does not stop the timer.
        /// </summary>
        public void Dispose()
        {
            if(_timeoutTimer != null)
            {
                _timeoutTimer.TimedOut -= ReadingTimedOut;
            }
        }
    }

    public class ReadTimeoutEventArgs : EventArgs
    {
        public DateTime LastGoodRead { get; set; }
    }
}
