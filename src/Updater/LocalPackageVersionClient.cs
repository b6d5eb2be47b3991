/*
 * Reports the installed version from the package identity when running packaged, and 9001.0.0.0
 * otherwise. With the latter, AutomaticUpdateService only sees an update if the remote major
 * number is above 9001.
 */
using Galroza.Services.FilePaths;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;

namespace Galroza.Updater
{
    public class LocalPackageVersionClient : IVersionClient 
    {
        public Task<System.Version> GetVersion(CancellationToken token)
        {
            return !Capabilities.IsUwp
                ? Task.FromResult(new System.Version(9001, 0, 0, 0))
                : Task.FromResult(Package.Current.Id.Version.ToVersion());
        }
    }

    internal static class PackageVersionExtensions
    {
        /// <summary>
        /// Each ushort component fits in int, so the casts never overflow.
        /// </summary>
        internal static System.Version ToVersion(this PackageVersion packageVersion)
        {
            return new System.Version((int)packageVersion.Major,
                (int)packageVersion.Minor,
                (int)packageVersion.Build,
                (int)packageVersion.Revision);
        }
    }
}
