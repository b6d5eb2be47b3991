/*
 * Sleep and wake events, with ListenForPowerChanges to begin watching.
 */
namespace Galroza.Services.ForceCell
{
	using System;
	public interface IPowerManagementHandler
	{
		void ListenForPowerChanges();

		event EventHandler GoingToSleep;

		event EventHandler RecentlyWoke;
	}
}
