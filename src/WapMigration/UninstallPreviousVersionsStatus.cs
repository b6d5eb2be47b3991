/*
 * Tracks whether known earlier desktop installs are still present and can run their quiet
 * uninstallers. In UWP mode the constructor registers the known uninstall keys and sets
 * HasAnyPreviousVersions, which raises change notification for bound views. Outside UWP mode the
 * list stays empty and the flag stays false. UninstallOldVersions runs each still-installed
 * uninstaller in turn, waiting for each one, then refreshes the flag.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Prism.Mvvm;
using Galroza.Services.FilePaths;

namespace Galroza.WapMigration
{
    public class UninstallPreviousVersionsStatus : BindableBase
    {
        private readonly ObservableCollection<PreviousVersion> _oldSoftware = new ObservableCollection<PreviousVersion>();
        private bool _hasAnyPreviousVersions;

        public UninstallPreviousVersionsStatus()
        {
            if (!Capabilities.IsUwp) return;

            // [Dev] CCC, then FD, then IX2

            _oldSoftware.Add(new PreviousVersion("{032C6CAA-770A-4698-A3B7-FD383749364D}_is1"));
            _oldSoftware.Add(new PreviousVersion("{BBF7483F-CBB6-43D8-A0D4-CA52E7C6BED7}_is1"));
            _oldSoftware.Add(new PreviousVersion("{FB213139-BB6A-467C-8CC3-1097FED186F0}_is1"));

            CheckForPreviousVersions();
        }

        private void CheckForPreviousVersions()
        {
            HasAnyPreviousVersions = _oldSoftware.Any(v => v.Exists());
        }


        public bool HasAnyPreviousVersions
        {
            get => _hasAnyPreviousVersions;
            private set => SetProperty(ref _hasAnyPreviousVersions, value);
        }

        internal void UninstallOldVersions()
        {
            // ToArray forces every uninstaller to run before Any is checked. Because Any has no
            // predicate, the flag is refreshed whenever at least one version was found, whatever
            // the uninstallers returned.
            if (_oldSoftware.Where(v => v.Exists())
                            .Select(UninstallPreviousVersion)
                            .ToArray()
                            .Any())
            {
                CheckForPreviousVersions();
            }
        }

        private static bool UninstallPreviousVersion(PreviousVersion v)
        {
            if (!v.Exists())
            {
                return true;
            }

            var startInfo = MakeUninstallProcessStartInfo(v.UninstallString);

            var process = Process.Start(startInfo);
            // WaitForExit(-1) waits without limit and returns true once the process exits; a null
            // process yields false.
            return process?.WaitForExit(-1) ?? false;

        }

        private static ProcessStartInfo MakeUninstallProcessStartInfo(string uninstallString)
        {
            var processInfo = new ProcessStartInfo();
            if (uninstallString[0] == '"')
            {
                // parse quoted filename
                var nextQuote = uninstallString.IndexOf('"', 1);
                processInfo.FileName = uninstallString.Substring(1, nextQuote - 1);
                processInfo.Arguments = uninstallString.Length > nextQuote + 1 ? uninstallString.Substring(nextQuote + 2) : string.Empty;
            }
            else
            {
                var split = uninstallString.Split(new []{' '}, 2);
                processInfo.FileName = split[0];
                processInfo.Arguments = split.Length > 1 ? split[1] : string.Empty;
            }

            return processInfo;
        }
    }
}
