/*
 * Version source that also downloads a given version and exposes percentage progress and
 * property-change notifications.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Galroza.Updater
{
    public interface IUpdateClient : IVersionClient, INotifyPropertyChanged
	{
		Task<Tuple<bool, string>> Download(Version version, CancellationToken token);
		int DownloadPercentage { get; }
	}
}
