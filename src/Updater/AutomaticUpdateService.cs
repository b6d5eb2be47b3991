/*
 * Decides whether the app needs an update and runs one update cycle. It compares the version from
 * the local client with the remote client's version. When the remote one is higher, it downloads
 * that version and passes the resulting path to the installer. Progress and results are exposed as
 * properties that raise PropertyChanged. DownloadPercentage is relayed from the remote client's
 * own change events, subscribed to in the constructor.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Galroza.Updater
{
    public class AutomaticUpdateService : INotifyPropertyChanged
    {
        private readonly IUpdateClient _remoteClient;
        private readonly IUpdateInstaller _updateInstaller;
        private readonly IVersionClient _localVersionClient;

        public AutomaticUpdateService(IVersionClient localVersionClient, IUpdateClient remoteClient, IUpdateInstaller updateInstaller)
        {
            _localVersionClient = localVersionClient;
            _remoteClient = remoteClient;
            // Subscribing here means percentage changes raised by the remote client during
            // Download reach this service's listeners.
            _remoteClient.PropertyChanged += RemoteClientOnPropertyChanged;
            _updateInstaller = updateInstaller;
        }

        private Task<Version> GetRemoteVersion(CancellationToken token)
        {
            return _remoteClient.GetVersion(token);
        }

        private Task<Version> GetLocalVersion(CancellationToken token)
        {
            return _localVersionClient.GetVersion(token);
        }

        public async Task<(bool updateAvailable, Version version)> IsUpdateAvailable(CancellationToken token)
        {
            var localVersion = await GetLocalVersion(token);
            var remoteVersion = await GetRemoteVersion(token);
            return localVersion < remoteVersion ? (true, remoteVersion) : (false, localVersion);
        }

        public async Task RunUpdateCycle(CancellationToken token)
        {
            var (available, versionToDownload) = await IsUpdateAvailable(token);
            if (available)
            {
                Console.WriteLine("Update is available...");
                // The local version is read again so the installer receives the version installed
                // before this cycle.
                var preCycleRunVersion = await _localVersionClient.GetVersion(token);
                var (ok, setupExePath) = await _remoteClient.Download(versionToDownload, token);
                // When the download reports failure, no path is published and UpdateComplete keeps
                // its value.
                if (ok)
                {
                    InstallerExecutablePath = setupExePath;
                    await _updateInstaller.InstallUpdate(setupExePath, preCycleRunVersion, token);
                    // UpdateComplete is set only after InstallUpdate finishes; if it throws, the
                    // exception propagates and the flag stays unset.
                    UpdateComplete = true;
                }
            }
        }

        public bool UpdateComplete
        {
            get => _updateComplete;
            private set
            {
                _updateComplete = value;
                NotifyPropertyChanged(nameof(UpdateComplete));
            }
        }

        public string InstallerExecutablePath
        {
            get => _installerExecutablePath;
            private set
            {
                _installerExecutablePath = value;
                NotifyPropertyChanged(nameof(InstallerExecutablePath));
            }
        }

        public int DownloadPercentage
        {
            get => _downloadPercentage;
            private set
            {
                _downloadPercentage = value;
                NotifyPropertyChanged(nameof(DownloadPercentage));
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void RemoteClientOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            switch (propertyChangedEventArgs.PropertyName)
            {
                // nameof yields "DownloadPercentage". Changes to any other property of the remote
                // client are ignored.
                case nameof(_remoteClient.DownloadPercentage):
                    DownloadPercentage = _remoteClient.DownloadPercentage;
                    break;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private bool _updateComplete;
        private string _installerExecutablePath;
        private int _downloadPercentage;
    }
}
