/*
 * Tests two process helpers: ZipCreator.CompressWith7Zip and a WaitForExitAsync overload that
 * takes a timeout in milliseconds. The archive test makes sure a 7za.exe sits beside the
 * ZipCreator assembly, linking one found on PATH when it is missing. It then archives two named
 * files from a temporary folder, extracts them with the same executable and compares their
 * contents. The wait test starts sleep and checks the result both before and after killing it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galroza.SystemUtils;
using Xunit;

namespace Galroza.Tests.Tools
{
    public class SystemUtilsTests
    {
        private static string NewFolder(string name)
        {
            var folder = Path.Combine(Path.GetTempPath(), "galroza-" + name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string SevenZipOnPath()
        {
            // A missing PATH becomes a single empty entry. First throws InvalidOperationException
            // when no folder holds 7za, which fails the test.
            return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                .Select(dir => Path.Combine(dir, "7za"))
                .First(File.Exists);
        }

        [Fact]
        public async Task BackupArchiveHoldsTheNamedFilesWithTheirFolders()
        {
            // The tool runs the 7za that sits beside it.
            var beside = Path.Combine(Path.GetDirectoryName(typeof(ZipCreator).Assembly.Location), "7za.exe");
            if (!File.Exists(beside))
            {
                // The link is left in place, so later runs find the file and skip this step.
                File.CreateSymbolicLink(beside, SevenZipOnPath());
            }

            var data = NewFolder("backup");
            Directory.CreateDirectory(Path.Combine(data, "Resources"));
            File.WriteAllText(Path.Combine(data, "Resources", "DB.FDB"), "database pages");
            File.WriteAllText(Path.Combine(data, "config.json"), "{\"MachineName\":\"one\"}");
            File.WriteAllText(Path.Combine(data, "queue.json"), "not named, not archived");

            // The entries are relative to data, and the test expects the exit result 0 and an
            // archive written inside data itself.
            var result = await ZipCreator.CompressWith7Zip(data, new[] { Path.Combine("Resources", "DB.FDB"), "config.json" }, "data_backup_manual.7z");

            Assert.Equal(0, result);
            var restored = NewFolder("restore");
            // "x" extracts with the stored folders, and -o takes the output folder with no space
            // after it. The quotes keep temporary paths containing spaces intact.
            var extract = Process.Start(new ProcessStartInfo(beside, $"x -o\"{restored}\" \"{Path.Combine(data, "data_backup_manual.7z")}\"") { RedirectStandardOutput = true });
            // Output is read to the end before WaitForExit so that a full output pipe cannot stall
            // the extractor.
            extract.StandardOutput.ReadToEnd();
            extract.WaitForExit();
            Assert.Equal("database pages", File.ReadAllText(Path.Combine(restored, "Resources", "DB.FDB")));
            Assert.Equal("{\"MachineName\":\"one\"}", File.ReadAllText(Path.Combine(restored, "config.json")));
            // queue.json was not among the named files, so it must not come back out of the
            // archive.
            Assert.False(File.Exists(Path.Combine(restored, "queue.json")));
        }

        [Fact]
        public async Task TimedWaitForExitTellsARunningProcessFromAnEndedOne()
        {
            using (var process = Process.Start("sleep", "30"))
            {
                // A 200 ms wait against a 30-second sleep must report false, because the process
                // is still running.
                Assert.False(await process.WaitForExitAsync(200));
                process.Kill();
                // After Kill, up to 5000 ms is allowed for the exit to be observed, and the result
                // must be true.
                Assert.True(await process.WaitForExitAsync(5000));
            }
        }
    }
}
