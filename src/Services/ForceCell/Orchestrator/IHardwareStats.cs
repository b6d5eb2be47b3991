/*
 * Disposable hardware reader that produces a typed result for each cancellable Read. It has a
 * Tally method and events for new readings, readiness to tally, and diagnostics.
 */
using System;
using System.Threading;

namespace Galroza.Services.ForceCell.Orchestrator
{
	public interface IHardwareStats<TResult>
		: IDisposable
		where TResult : IReadResult
	{
		TResult Read(CancellationToken token);
		void Tally();

		event EventHandler<TResult> NewReading;
		event EventHandler ReadyToTally;
		event EventHandler<DiagnosticsEventArgs> Diagnostics;
	}
}
