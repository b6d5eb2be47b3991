/*
 * Builder delegate and interface for a reading orchestrator over hardware stats. A flag picks
 * whether the built orchestrator is async, and the orchestrator can be started and stopped and
 * reports exceptions.
 */
using System;
using Galroza.Util.NotifyException;
using Galroza.Services.ForceCell.Jank;

namespace Galroza.Services.ForceCell.Orchestrator
{
    public delegate IReadingOrchestrator ReadingOrchestratorBuilder<TResult>(
        IHardwareStats<TResult> hwStats, 
        bool buildAsyncOrchestrator, 
        IJankLogger logger) where TResult : IReadResult;

    public interface IReadingOrchestrator : IExceptionHappened, IDisposable
	{
		void Start();

		void Stop();
	}
}
