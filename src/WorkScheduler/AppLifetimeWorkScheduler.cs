using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unity;
using Prism.Modularity;

namespace Galroza.WorkScheduler
{
    /// <summary>
    ///     This class can be used to run work in the background that will be cancelled when
    ///     the Prism app shuts down.
    ///     All classes should handle the task cancellation exception.
    /// </summary>
    public class AppLifetimeWorkScheduler
    {
        private readonly List<CancellationTokenSource> _runningTasks;
        public AppLifetimeWorkScheduler()
        {
            this._runningTasks = new List<CancellationTokenSource>();

            TaskScheduler.UnobservedTaskException += (sender, args) => 
            {
                //All tasks need to handle a task cancelled exception, so any unobserved cancellations are marked as observed here so we don't crash the app.
                if (args.Exception.InnerExceptions.Any(exception => !(exception is TaskCanceledException)))
                {
                    // Any non-cancellation exception leaves the task unobserved, so normal
                    // unobserved-exception handling applies.
                    return;
                }

                args.SetObserved();
            };
        }

        /// <summary>
        ///     Starts the job with a cancellation token that is cancelled when the app
        ///     is shut down.
        /// </summary>
        public async void RunJob(ILongRunningJob job)
        {
            var tokenSource = new CancellationTokenSource();
            // Each job gets its own source, and Shutdown cancels all of them.
            _runningTasks.Add(tokenSource);

            try
            {
                // TaskCanceledException from Task.Delay derives from OperationCanceledException,
                // so a cancelled job ends quietly here.
                await job.Start(tokenSource.Token);
            }
            catch (OperationCanceledException)
            {

            }
        }

        public void Shutdown()
        {
            foreach (var source in _runningTasks)
            {
                try
                {
                    source.Cancel();
                }
                catch (TaskCanceledException)
                {
                }
            }
        }
    }

    public class TaskLoopRunningJob : ILongRunningJob
    {
        private readonly Func<CancellationToken, Task> _asyncJob;
        private readonly TimeSpan _waitBetweenRuns;
        private readonly bool _configureAwait;
        public TaskLoopRunningJob(Func<CancellationToken, Task> asyncJob, TimeSpan waitBetweenRuns, bool configureAwait = true)
        {
            _asyncJob = asyncJob;
            _waitBetweenRuns = waitBetweenRuns;
            _configureAwait = configureAwait;
        }

        public async Task Start(CancellationToken token)
        {
            while (true)
            {
                // A cancel during a run ends the loop at the following delay, which throws. This
                // check covers a token cancelled before a run starts.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // configureAwait false lets continuations run off the captured context, such as
                // the UI thread.
                await _asyncJob(token).ConfigureAwait(_configureAwait);
                // The wait comes after each run, so 2 s of work and a 10 s wait start a run about
                // every 12 s.
                await Task.Delay(_waitBetweenRuns, token).ConfigureAwait(_configureAwait);
            }
        }
    }

    public interface ILongRunningJob
    {
        Task Start(CancellationToken token);
    }


    public class WorkSchedulerModule : IModule
    {
        private readonly IUnityContainer _container;

        public WorkSchedulerModule(IUnityContainer container)
        {
            _container = container;
        }

        public void Initialize()
        {
            // One shared instance, so every resolve gets the same scheduler and Shutdown reaches
            // all jobs.
            _container.RegisterInstance(new AppLifetimeWorkScheduler());
        }
    }
}
