/*
 * Runs an action on the UI thread, either directly or as an awaitable task.
 */
using System;
using System.Threading.Tasks;

namespace Galroza.Services.ForceCell.Interfaces
{
	public interface IUiThreadInvoker
	{
		void InvokeOnUiThread(Action callToRun);
		Task InvokeOnUiThreadAsync(Action callToRun);
	}
}
