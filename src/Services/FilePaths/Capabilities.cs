/*
 * Reports platform capabilities: an OS-version check for running apps as administrator, and a
 * cached flag for whether the process runs as a UWP package.
 */
using System;
using DesktopBridge;

namespace Galroza.Services.FilePaths
{
    public static class Capabilities
    {
        private static bool _isUwpBuilt;
        private static bool _isUwp;
        private static Version WindowsVersion1809 { get; } = new Version(10,0,17763);
        private static readonly Helpers BridgeHelpers = new Helpers();

        public static bool CanRunAppsAsAdmin => Environment.OSVersion.Version >= WindowsVersion1809;
        public static bool IsUwp
        {
            get
            {
                // Caches the bridge query's result after the first read so later reads skip the
                // call.
                if (_isUwpBuilt) return _isUwp;
                _isUwp = BridgeHelpers.IsRunningAsUwp();
                _isUwpBuilt = true;
                return _isUwp;
            }
        }
        public static bool IsDebugBuild => false;
    }
}
