using System;
using System.Threading;
using System.Windows.Media;
using Galroza.Services.ForceCell.Interfaces;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.Orchestrator;

namespace Galroza.Services.ForceCell.Wpf
{
    /// <summary>
    ///     WPF Equivalent of the AsyncLoopReadingOrchestrator. This is an event driven approach in which a subscription to
    ///     the WPF animation/rendering system is established and each OnFrame dispatches a read operation. This approach
    ///     tends to provide better performance and lower latencies on the WPF platform.
    /// </summary>
    /// <typeparam name="TResult">The type to use for a reading results - e.g. ForceVelocityReading</typeparam>
    public class DispatcherReadingOrchestrator<TResult> : ReadingOrchestratorBase<TResult> where TResult : IReadResult
    {
        private int _frameCount;
        private TimeSpan _lastRenderEvent;

        public DispatcherReadingOrchestrator(IUiThreadInvoker invoker, IForceTimer timer, IHardwareStats<TResult> hwStats,
            IJankLogger logger) : base(invoker, timer, hwStats, logger)
        {
            _frameCount = 0;
        }

        public override void Start()
        {
            base.Start();
            // The Rendering subscription is queued to the UI thread and not awaited, so frames may
            // start arriving only after Start has returned.
            InvokeOnUiThreadAsync(InternalStart);
        }

        private void InternalStart()
        {
            // CompositionTarget.Rendering is a static event, so it holds this instance until Stop
            // removes the handler.
            CompositionTarget.Rendering += OnFrame;
        }


        /// <summary>
        ///     This is the main entry point for the CompositionTarget event handler. We call this every animation frame.
        ///     We call DoReading, which will setup the next read.
        /// </summary>
        private async void OnFrame(object sender, EventArgs e)
        {
            // This is an async void event handler, so anything escaping it would not reach a
            // caller. All failures are reported through OnNotifyException instead.
            try
            {
                var args = (RenderingEventArgs) e;
                // Rendering can fire more than once for the same frame with an unchanged
                // RenderingTime. Skipping repeats keeps _frameCount counting distinct frames only.
                if (args.RenderingTime == _lastRenderEvent)
                {
                    return;
                }

                _lastRenderEvent = args.RenderingTime;
                _frameCount++;

                // Do the reading - this should be non-blocking.
                DoReading(CancellationToken.None);

                // Do the tallying - this should draw the results obtained from the last
                // DoReading
                await InvokeOnUiThreadAsync(() => { UpdatePropertiesEveryOtherFrame(); });
            }
            catch (Exception ex)
            {
                OnNotifyException("An exception occurred when processing a frame: " + ex.GetType().Name + " " + ex.Message,
                    ex);
            }
        }

        private void UpdatePropertiesEveryOtherFrame()
        {
            // Update the tallying every other frame
            if (_frameCount % 2 == 0)
            {
                TallyReadingResults();
            }
        }

        public override void Stop()
        {
            CompositionTarget.Rendering -= OnFrame;
            base.Stop();
        }
    }
}
