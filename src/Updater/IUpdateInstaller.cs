/*
 * Installs an update executable, given the currently installed version, with cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galroza.Updater
{
	public interface IUpdateInstaller
	{
		Task InstallUpdate(string exePath, Version currentVersion, CancellationToken token);
	}
}
