/*
 * Allows a fixed number of tries with a constant delay between them.
 */
using System;
using System.Threading.Tasks;

namespace Galroza.Updater.RetryPolicy
{
	public class SetTimeAndAttemptsPolicy : IRetryPolicy
	{
		private int MaxTries { get; }
		private TimeSpan WaitAmount { get; }

		private int NumTries { get; set; }

		public SetTimeAndAttemptsPolicy(int maxTries, TimeSpan waitAmount)
		{
			MaxTries = maxTries;
			WaitAmount = waitAmount;
		}

		public bool ShouldRetry()
		{
			// The count is incremented before the check: with maxTries 3, calls return true, true,
			// then false.
			NumTries++;
			return NumTries < MaxTries;
		}

		public async Task WaitForNextTry()
		{
			await Task.Delay(WaitAmount);
		}

		public void Reset()
		{
			NumTries = 0;
		}
	}
}
