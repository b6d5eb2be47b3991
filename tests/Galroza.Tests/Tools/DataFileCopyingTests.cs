/*
 * Checks that DataFileCopying copies data files from the legacy writable folder into the
 * packaged-app folder without overwriting files already there. The test points two private static
 * fields of Paths at fresh temporary folders through reflection, runs NeedsToCopy and PerformCopy,
 * and then restores the fields in a finally block so later tests see the original paths.
 */
using System;
using System.IO;
using System.Reflection;
using Galroza.Services.FilePaths;
using Galroza.WapMigration;
using Xunit;

namespace Galroza.Tests.Tools
{
    [Collection("Paths")]
    public class DataFileCopyingTests
    {
        private static void SetPath(string field, string value)
        {
            // The field name must match a private static field of Paths; otherwise GetField
            // returns null and SetValue throws NullReferenceException.
            typeof(Paths).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        private static string GetPath(string field)
        {
            return (string)typeof(Paths).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        [Fact]
        public void MigrationCopiesTheDataFilesToThePackagedAppsFolderAndKeepsWhatIsThere()
        {
            // The "N" format gives 32 hex digits without hyphens, so each run works in its own
            // root and leftovers from earlier runs cannot interfere.
            var root = Path.Combine(Path.GetTempPath(), "galroza-migration-" + Guid.NewGuid().ToString("N"));
            var legacy = Path.Combine(root, "legacy");
            var documents = Path.Combine(root, "GALROZA");
            Directory.CreateDirectory(Path.Combine(legacy, "Resources"));
            Directory.CreateDirectory(documents);
            File.WriteAllText(Path.Combine(legacy, "Resources", "DB.FDB"), "legacy database");
            File.WriteAllText(Path.Combine(legacy, "config.json"), "legacy config");
            File.WriteAllText(Path.Combine(legacy, "queue.json"), "legacy queue");
            // This pre-existing target file is the one that must survive the copy unchanged.
            File.WriteAllText(Path.Combine(documents, "queue.json"), "already migrated queue");

            // Both values are read before they are overwritten so the finally block can restore
            // them.
            var oldWritable = GetPath("_writablePath");
            var oldUwpWritable = GetPath("_uwpWritablePath");
            SetPath("_writablePath", legacy);
            SetPath("_uwpWritablePath", documents);
            try
            {
                Assert.True(DataFileCopying.NeedsToCopy());

                DataFileCopying.PerformCopy();

                Assert.Equal("legacy database", File.ReadAllText(Path.Combine(documents, "Resources", "DB.FDB")));
                Assert.Equal("legacy config", File.ReadAllText(Path.Combine(documents, "config.json")));
                Assert.Equal("already migrated queue", File.ReadAllText(Path.Combine(documents, "queue.json")));
                // The legacy folder has no datasyncoauth.json, so nothing of that name may appear
                // in the target.
                Assert.False(File.Exists(Path.Combine(documents, "datasyncoauth.json")));
                // After the copy, NeedsToCopy reports false, so the migration does not run a
                // second time.
                Assert.False(DataFileCopying.NeedsToCopy());
            }
            finally
            {
                SetPath("_writablePath", oldWritable);
                SetPath("_uwpWritablePath", oldUwpWritable);
            }
        }
    }
}
