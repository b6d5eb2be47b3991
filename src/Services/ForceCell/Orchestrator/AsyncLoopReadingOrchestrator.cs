using Galroza.Services.ForceCell.Interfaces;
using Galroza.Services.ForceCell.Jank;
using Galroza.Util.Exceptions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galroza.Services.ForceCell.Orchestrator
{
    /// <summary>
    /// An orchestrator that reads data from one or two sources (a load cell controller and, if present, a motor controller), then tallies statistics, updates graphs, etc.
    /// here's the thing about this crazy ole orchestrator: it has different behavior based on what it's hooked up to, with a view to
    /// either provide the highest speed risk-free reading possible or provide more accurate data in situations where timing issues exist. in other words, this is in charge of determining reading frequency.
    /// </summary>
    /// <remarks>This thing has an unwieldy number of responsibilities and mistakes some iwthin probably, including being too glued to the UI thread, not having a good separation of concerns, and inability to respond to outside requests to shut off
    /// in a timely fashion. I'd break most of the functionality down into classes that wrap hardware and laugh this thing out, but I'm OUT of TIME.</remarks>
    public class AsyncLoopReadingOrchestrator<TResult> : ReadingOrchestratorBase<TResult> where TResult : IReadResult
    {
        private CancellationTokenSource _cancelSource;
        private Thread _runningThread;
        private readonly object _readLock = new object();

        public AsyncLoopReadingOrchestrator(IUiThreadInvoker uiThreadInvoker, IForceTimer timer, IHardwareStats<TResult> hwStats, IJankLogger logger) : base(uiThreadInvoker, timer, hwStats, logger)
        {
        }

        public override void Start()
        {
            base.Start();

            // A fresh token source is made on every Start, before the running-thread check.
            _cancelSource = new CancellationTokenSource();
            try
            {
                // Stop clears _runningThread, so Start after Stop passes this check; a second
                // Start without Stop throws here.
                if (_runningThread != null)
                {
                    throw new ShouldNeverHappenException("Thread is already running!");

                }

                // The lambda reads _cancelSource.Token only when the new thread begins running,
                // not when the thread is created.
                _runningThread = new Thread(() => RunLoop(_cancelSource.Token));
                _runningThread.Start();
            }
            catch (TaskCanceledException)
            {
                // no need to bother us, that means it's all over
            }
        }

        /// <summary>
        /// The lock is held for a whole read-and-tally pass. The loop ends only on cancellation or
        /// on an exception.
        /// </summary>
        private void RunLoop(CancellationToken cancellationToken)
        {
            while (true)
            {
                lock (_readLock)
                {
                try
                {
                    // Checked before each read, so a Stop between passes ends the loop without one
                    // more read.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    var readResult = DoReading(cancellationToken);

                    if (readResult.DidRead)
                    {
                        TallyReadingResults();
                    }

                    // Checked again after the tally, so a stop requested during the read skips the
                    // hardware-error report.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    if (readResult.HardwareError)
                    {
                        // Stop only cancels the token here; the loop exits at the top-of-loop
                        // check on the next pass.
                        OnNotifyException("Got a hardware error when performing a read", new Exception(readResult.Diagnostics));
                        // if we get in this state, we should probably pop 'em out of here
                        Stop();
                    }
                }
                catch (Exception e)
                {
                    OnNotifyException("An error occurred while reading force", e);
                    // most likely I2C error; we're not going to get any reading at all from now on, so just quit out
                    Stop();
                    break;
                }
                }
            }
        }

        /// <summary>
        /// Stop does not join the thread; the loop exits at its next cancellation check. Clearing
        /// _runningThread lets a later Start create a new thread.
        /// </summary>
        public override void Stop()
        {
            _cancelSource.Cancel();
            _runningThread = null;
            base.Stop();
        }

    }
}
