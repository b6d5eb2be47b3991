/*
 * Decides whether to retry, waits between tries, and resets its count.
 */
using System.Threading.Tasks;

namespace Galroza.Updater.RetryPolicy
{
	public interface IRetryPolicy
	{
		bool ShouldRetry();
		Task WaitForNextTry();
		void Reset();
	}
}
