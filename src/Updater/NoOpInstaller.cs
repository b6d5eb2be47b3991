using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galroza.Updater
{
    /// <summary>
    /// Returns an already completed task without installing anything, so an update cycle still
    /// finishes and sets UpdateComplete.
    /// </summary>
    public class NoOpInstaller : IUpdateInstaller
    {
        public Task InstallUpdate(string exePath, Version currentVersion, CancellationToken token)
        {
            return Task.FromResult<object>(null);
        }
    }
}
