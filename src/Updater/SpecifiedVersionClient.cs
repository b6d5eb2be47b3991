/*
 * Version client fixed to one version that never downloads anything.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Galroza.Updater
{
	public class SpecifiedVersionClient : IUpdateClient
	{
		private Version Version { get; }

		public SpecifiedVersionClient(Version version)
		{
			Version = version;
		}

		public Task<Version> GetVersion(CancellationToken token)
		{
			return Task.FromResult(Version);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public Task<Tuple<bool, string>> Download(Version version, CancellationToken token)
		{
			// Every download reports failure with an empty string, and DownloadPercentage stays 0
			// because it is never set.
			return Task.FromResult(Tuple.Create(false, string.Empty));
		}

		public int DownloadPercentage { get; }
	}
}
