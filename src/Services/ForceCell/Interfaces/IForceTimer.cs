/*
 * Timer that can be started, stopped and reset, with a write-only interval and a TimedOut event.
 */
using System;

namespace Galroza.Services.ForceCell.Interfaces
{
	public interface IForceTimer
	{
		event EventHandler TimedOut;

		void StartTimer();

		TimeSpan TimeoutInterval { set; }

		void StopTimer();

		void ResetTimer();

		bool IsRunning { get; }
	}
}
