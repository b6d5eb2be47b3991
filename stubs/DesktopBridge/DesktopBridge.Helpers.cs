// Stands in for DesktopBridge.Helpers: tells whether the process runs with a package identity (as a packaged, "UWP" desktop app).

using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DesktopBridge
{
    public class Helpers
    {
        private const int AppModelErrorNoPackage = 15700;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);

        public bool IsRunningAsUwp()
        {
            // Package identity exists only from Windows 8 on.
            if (!OperatingSystem.IsWindowsVersionAtLeast(6, 2))
                return false;

            var length = 0;
            var result = GetCurrentPackageFullName(ref length, null);
            return result != AppModelErrorNoPackage;
        }
    }
}
