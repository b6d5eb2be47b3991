/*
 * Installs an update by running the downloaded executable hidden and silently into a fixed
 * directory. It then confirms that the local version rose above the version recorded before
 * installing.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using RunProcessAsTask;

namespace Galroza.Updater
{
	public class RunExecutableInstaller : IUpdateInstaller
	{
		private readonly IVersionClient _localVersionClient;
		private readonly string _installIntoDir;

		public RunExecutableInstaller(IVersionClient localVersionClient, string installIntoDir)
		{
			_localVersionClient = localVersionClient;
			_installIntoDir = installIntoDir;
		}

		private async Task ExecuteInstaller(string exePath, CancellationToken token)
		{
			if (token.IsCancellationRequested)
			{
				return;
			}

			// The arguments request a silent install that does not close running applications. The
			// target directory is quoted so that a path with spaces stays one argument.
			var info = new ProcessStartInfo
			{
				WindowStyle = ProcessWindowStyle.Hidden,
				FileName = exePath,
				Arguments = "/verysilent /nocloseapplications /dir=\"" + _installIntoDir + "\""
			};

			Console.WriteLine(@"About to run: " + info.FileName + @" with args: " + info.Arguments);
			await ProcessEx.RunAsync(info, token);
		}

		private async Task VerifyLocalVersionUpdated(Version mustBeHigherThanThisVersion, CancellationToken token)
		{
			if (token.IsCancellationRequested)
			{
				return;
			}

			var updatedVersion = await _localVersionClient.GetVersion(token);
			// An equal or older version after the run counts as failure and throws, so an
			// installer that changed nothing does not pass silently.
			if (updatedVersion <= mustBeHigherThanThisVersion)
			{
				throw new Exception("Update ran but the local vesion is the same version or older than the version when we started.  'Updated' version is: " + updatedVersion?.ToString() + " 'Original' version is: " + mustBeHigherThanThisVersion?.ToString());
			}
		}

		public async Task InstallUpdate(string exePath, Version currentVersion, CancellationToken token)
		{
			// A cancelled token makes each step return without error rather than throw.
			if (token.IsCancellationRequested)
			{
				return;
			}

			await ExecuteInstaller(exePath, token);
			await VerifyLocalVersionUpdated(currentVersion, token);
		}
	}
}
