/*
 * Launches helper executables shipped beside the application. PostExitTool starts the post-exit
 * tool with this process's id, a quoted command and the main executable's name, optionally
 * elevated. CodeSigning runs the code-signing tool elevated in UWP mode and returns a task that
 * completes when the tool exits.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Galroza.Services.FilePaths;
using Galroza.SystemUtils;

namespace Galroza
{
    internal static class RunnableTools
    {
        // This is a *POST-EXIT* tool... Called after the Galroza process exits, allowed to run as administrator.

        internal static void PostExitTool(string commandToRun, bool requiresAdmin = false)
        {
            var pathToTool = Path.Combine(Paths.ApplicationPath, "UpdateTool", "Galroza.PostExitTool.exe");

            var startInfo = new ProcessStartInfo
            {
                FileName = pathToTool,
                WorkingDirectory = Paths.ApplicationPath,
                Arguments = $"{Process.GetCurrentProcess().Id} \"{commandToRun}\" Galroza.exe"
            };
            if (requiresAdmin)
            {
                // The runas verb only takes effect through the shell, so UseShellExecute must be
                // on for elevation.
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";
            }

            Process.Start(startInfo);
        }

        internal static Task CodeSigning()
        {
            if (!Capabilities.IsUwp)
            {
                return Task.CompletedTask;
            }

            // The tool sits in a folder beside the application path, one level up from it.
            var pathToTool = Path.GetDirectoryName(Paths.ApplicationPath) + "\\Galroza.Tools.CodeSigning\\Galroza.Tools.CodeSigning.exe";
            var startInfo = new ProcessStartInfo
            {
                FileName = pathToTool,
                WorkingDirectory = Path.GetDirectoryName(Paths.ApplicationPath) + "\\Galroza.Tools.CodeSigning",
                UseShellExecute = true,
                Verb = "runas"
            };
            var proc = Process.Start(startInfo);
            return proc.WaitForExitAsync();
        }
    }
}
