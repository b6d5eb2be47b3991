using System.Windows;
using System.Windows.Threading;
using Galroza.Services.ForceCell.Interfaces;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.Orchestrator;

namespace Galroza.Services.ForceCell.Wpf
{
    public class WpfOrchestrator
    {
        protected static IUiThreadInvoker InternalUiThreadInvoker;
        protected static IForceTimer InternalForceTimer;

        /// <summary>
        /// Whichever property is read first creates one DispatcherUtils, and the other property
        /// reuses it for its own role. Both need Application.Current to be set at that first
        /// access.
        /// </summary>
        public static IUiThreadInvoker UiThreadInvoker =>
            InternalUiThreadInvoker ?? (InternalForceTimer as DispatcherUtils
                ?? (InternalUiThreadInvoker = new DispatcherUtils(Application.Current.Dispatcher)));

        private static IForceTimer ForceTimer => InternalForceTimer ?? (InternalUiThreadInvoker as DispatcherUtils
                                                     ?? (InternalForceTimer = new DispatcherUtils(Application.Current
                                                           .Dispatcher)));


        /// <summary>
        /// The invoker and timer are static, so every orchestrator built here shares the same
        /// timeout timer.
        /// </summary>
        public static IReadingOrchestrator Build<TResult>(IHardwareStats<TResult> hwStats, bool buildAsyncOrchestrator,
            IJankLogger logger) where TResult : IReadResult
        {
            // If we haven't said we want to make an async orchestrator in our 
            // settings, let's use the event-based dispatcher approach since it tends 
            // to perform a little better on WPF.
            return !buildAsyncOrchestrator
                ? (IReadingOrchestrator) new DispatcherReadingOrchestrator<TResult>(UiThreadInvoker, ForceTimer, hwStats,
                    logger)
                : new AsyncLoopReadingOrchestrator<TResult>(UiThreadInvoker, ForceTimer, hwStats, logger);
        }
    }
}
