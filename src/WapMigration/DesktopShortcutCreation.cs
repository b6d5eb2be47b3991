/*
 * Makes sure a desktop shortcut named GALROZA.lnk points at the packaged app through its
 * shell:AppsFolder entry. In UWP mode a missing shortcut is created, and one with a different
 * target is deleted and recreated; outside UWP mode nothing happens. Shortcut targets are read and
 * written through the Windows Script Host COM objects.
 */
using System;
using System.IO;
using Galroza.Services.FilePaths;
using Windows.ApplicationModel;
using IWshRuntimeLibrary;

namespace Galroza.WapMigration
{
    internal static class DesktopShortcutCreation
    {
        /// <summary>
        /// Reads the package identity, so this only works when the process runs as a packaged app.
        /// </summary>
        private static string AppFamilyName => Package.Current.Id.FamilyName;

        /// <summary>
        /// Computed once, the first time the class is used.
        /// </summary>
        private static string TargetPath { get; } = $@"shell:AppsFolder\{AppFamilyName}!App";
        private static string ShortcutFilename { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GALROZA.lnk");

        internal static void CreateShortcut()
        {
            if (AlreadyCreated())
            {
                return;
            }

            var shell = new WshShellClass();


            var (exists, correctTarget) = ShortcutExists(ShortcutFilename, TargetPath);

            if (exists && !correctTarget)
            {
                File.Delete(ShortcutFilename);
                // then recreate
            }

            var shortcut = (IWshShortcut)shell.CreateShortcut(ShortcutFilename);


            shortcut.TargetPath = TargetPath;

            shortcut.Save();
        }

        private static (bool exists, bool correctTarget) ShortcutExists(string filename, string targetPath)
        {
            var shell = new WshShell();
            if (File.Exists(filename))
            {
                var link = (IWshShortcut)shell.CreateShortcut(filename);
                return (true, link.TargetPath == targetPath);
            }

            return (false, false);
        }

        private static bool AlreadyCreated()
        {
            if (!Capabilities.IsUwp) // "already created" if we're not in UWP mode -- no need to create it...
            {
                return true;
            }

            var (exists, correctTarget) = ShortcutExists(ShortcutFilename, TargetPath);
            // Both conditions are needed: a shortcut with a different target counts as not
            // created.
            return exists && correctTarget;
        }
    }
}
