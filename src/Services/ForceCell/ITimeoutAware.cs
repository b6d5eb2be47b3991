using Galroza.Services.ForceCell.Orchestrator;
using System;

namespace Galroza.Services.ForceCell
{
	/// <summary>
	/// For hardware that reports read timeouts through an event.
	/// </summary>
	public interface ITimeoutAware
	{
		/// <summary>
		/// Hardware timed out event
		/// </summary>
		event EventHandler<ReadTimeoutEventArgs> TimedOut;
	}
}
