/*
 * Checks, and turns on, the machine setting that allows trusted apps to be side-loaded.
 */
using System.Windows;

namespace Galroza.WapMigration
{
    internal static class SideLoadingCheck
    {
        internal static bool SideLoadingIsAlreadyEnabled()
        {
            // A missing key or value counts as 0; only exactly 1 means enabled.
            return (int)(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\AppModelUnlock", false)?.GetValue("AllowAllTrustedApps", 0) ?? 0) == 1;
        }

        internal static void EnableSideLoading()
        {
            RunnableTools.PostExitTool("codeSigning", true);

            // The post-exit tool gets this process id, and the app exits right after starting it.
            Application.Current.Shutdown();
        }
    }
}
