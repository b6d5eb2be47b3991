/*
 * Compresses files into an archive by running the 7za.exe that sits beside the executing assembly.
 * The process runs at idle priority, and the method returns its exit code, or -1 if no process
 * started. After 7-Zip exits, the archive path is checked relative to the working directory, and a
 * message box appears if the archive is missing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;


namespace Galroza.SystemUtils

{
    public static class ZipCreator
    {

        public static async Task<int> CompressWith7Zip(string workingDirectory, IEnumerable<string> zipItems, string zipFilename)

        {
            string sevenZipPath = GetSevenZipPath();
            // Every item and the archive name are quoted, so paths with spaces stay single
            // arguments.
            string arguments = "a -mx " + QuoteArgument(zipFilename) + " " + string.Join(" ", zipItems.Select(QuoteArgument));
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = sevenZipPath,
                WorkingDirectory = workingDirectory,
                Arguments = arguments
            };

            Process zipProcess = Process.Start(info);

            if (zipProcess == null) { return -1; }

            zipProcess.PriorityClass = ProcessPriorityClass.Idle;

            await zipProcess.WaitForExitAsync().ConfigureAwait(false);

            // Path.Combine returns zipFilename unchanged when it is rooted, so absolute archive
            // paths are checked as given.
            if (!File.Exists(Path.Combine(workingDirectory, zipFilename)))

            {
                ShowZipIsMissing();
            }

            return zipProcess.ExitCode;

        }

        // Kept out of the async method so that it needs the WPF assemblies only when it shows.
        private static void ShowZipIsMissing()
        {
            MessageBox.Show("Ran 7zip, but the zip isn't there!");
        }

        private static string QuoteArgument(string argument)
        {
            // Null, empty or already-quoted values pass through unchanged. Otherwise embedded
            // quotes are removed before wrapping, so a"b becomes "ab" and my file becomes "my
            // file".
            if (string.IsNullOrEmpty(argument) || argument.StartsWith("\"")) { return argument; }
            return "\"" + argument.Replace("\"", string.Empty) + "\"";
        }

        private static string GetSevenZipPath()
        {
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            return Path.Combine(Path.GetDirectoryName(assemblyLocation), "7za.exe");
        }
    }

}
