/*
 * Copies the app's data files from the regular writable folder to the UWP writable folder when
 * running outside UWP mode. NeedsToCopy and PerformCopy each hold the same file list, which must
 * stay identical so the check matches the copy. Files already at the destination are never
 * overwritten.
 */
using System;
using System.IO;
using Galroza.Services.FilePaths;

namespace Galroza.WapMigration
{
    internal static class DataFileCopying
    {
        internal static bool NeedsToCopy()
        {
            if (Capabilities.IsUwp)
            {
                return false;
            }

            var toPath = Paths.UwpWritablePath;
            var fromPath = Paths.WritablePath;
            var filesToCopy = new[]
            {
                "config.json",
                "datasyncoauth.json",
                "queue.json",
                Path.Combine("Resources", "DB.FDB")
            };

            // True when any file exists at the source but not at the destination. For example,
            // queue.json present only in the source fails the predicate, so TrueForAll is false
            // and the method returns true.
            return !Array.TrueForAll(filesToCopy, f => !File.Exists(Path.Combine(fromPath, f)) || File.Exists(Path.Combine(toPath, f)));
        }

        internal static void PerformCopy()
        {
            if (Capabilities.IsUwp)
            {
                return;
            }

            var toPath = Paths.UwpWritablePath;
            var fromPath = Paths.WritablePath;
            var filesToCopy = new[]
            {
                "config.json",
                "datasyncoauth.json",
                "queue.json", 
                Path.Combine("Resources","DB.FDB")
            };

            foreach (var f in filesToCopy)
            {
                var from = Path.Combine(fromPath, f);
                var to = Path.Combine(toPath, f);

                if (File.Exists(from) && !File.Exists(to))
                {
                    // Needed for Resources\DB.FDB, whose subfolder may not exist yet; File.Copy
                    // does not create directories.
                    var directory = Path.GetDirectoryName(to);
                    if (directory != null && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    File.Copy(from, to);
                }
            }
        }
    }
}
