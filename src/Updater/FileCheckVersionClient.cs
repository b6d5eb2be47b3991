/*
 * Reads the file version resource of a path fixed at construction. Cancellation, a missing file or
 * an absent FileVersion each give 0.0.0.0.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Galroza.Updater
{
    public class FileCheckVersionClient : IVersionClient
    {
        private readonly string _fileToCheck;

        public FileCheckVersionClient(string fileToCheck)
        {
            _fileToCheck = fileToCheck;
        }

        public Task<System.Version> GetVersion(CancellationToken token)
        {
            if (token.IsCancellationRequested)
                return Task.FromResult(new System.Version(0, 0, 0, 0));
            if (!File.Exists(_fileToCheck))
                return Task.FromResult(new System.Version(0, 0, 0, 0));

            var info = FileVersionInfo.GetVersionInfo(_fileToCheck);
            // Version.Parse throws on a value such as "1.0 beta". Because the method is not async,
            // that exception is thrown directly to the caller instead of producing a faulted task.
            return Task.FromResult(info.FileVersion == null ? new System.Version(0, 0, 0, 0) : System.Version.Parse(info.FileVersion));
        }
    }
}
