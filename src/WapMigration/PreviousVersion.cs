/*
 * Stands for an earlier install, identified by its key name under the current user's Uninstall
 * registry path.
 */
using Microsoft.Win32;

namespace Galroza.WapMigration
{
    internal class PreviousVersion
    {
        internal PreviousVersion(string uninstallKeyName)
        {
            UninstallKeyName = uninstallKeyName;
        }

        private string UninstallKeyName { get; }

        internal bool Exists()
        {
            return UninstallString != null;
        }

        /// <summary>
        /// Reads the registry on every access; null when the key or its QuietUninstallString value
        /// is missing.
        /// </summary>
        internal string UninstallString => (string)Registry.CurrentUser
            .OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKeyName)
            ?.GetValue("QuietUninstallString");
    }
}
