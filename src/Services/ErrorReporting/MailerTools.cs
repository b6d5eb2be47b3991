/*
 * Launches the external Galroza.Mailer executable. MailOutStragglingMessages starts it only when
 * the writable folder still holds error_log_*.7z or message_*.json files. RunMailer does nothing
 * if a Galroza.Mailer process is already running. Otherwise it builds the executable path, which
 * differs under UWP packaging, and starts the process inside Retry.UntilNoException.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Services.FilePaths;
using Galroza.Util;

namespace Galroza.Services.ErrorReporting
{
    public static class MailerTools
    {
        public static Task MailOutStragglingMessages(CancellationToken token)
        {
            if (token.IsCancellationRequested)
                return Task.CompletedTask;
            if (!AnyStragglingMessages())
                return Task.CompletedTask;
            return RunMailer(token);
        }

        public static Task RunMailer(CancellationToken token)
        {
            if (!token.IsCancellationRequested)
                return Retry.UntilNoException(() =>
                {
                    if (Process.GetProcessesByName("Galroza.Mailer").Any())
                        return true;
                    var mailerPath = Path.Combine(
                        Capabilities.IsUwp
                            ? Path.Combine(Paths.ApplicationPath, "..", "Galroza.Mailer")
                            : Path.Combine(Paths.ApplicationPath, "Mailer"),
                        "Galroza.Mailer.exe");
                    // Returns false without starting anything when the executable is absent.
                    if (!File.Exists(mailerPath)) return false;
                    Process.Start(new ProcessStartInfo
                    {
                        WorkingDirectory = Paths.WritablePath,
                        FileName = mailerPath
                    });

                    return true;
                }, RetryOptions.Default, token);
            // When the token is already cancelled, nothing is started and a completed task is
            // returned.
            return Task.CompletedTask;
        }

        private static bool AnyStragglingMessages()
        {
            // Only the top level of the writable folder is searched. Files named
            // spooled_message_*.json do not match the message_*.json pattern.
            var searchPatterns = new[] {"error_log_*.7z", "message_*.json"};
            var dirInfo = new DirectoryInfo(Paths.WritablePath);
            return searchPatterns.SelectMany(f => dirInfo.EnumerateFiles(f)).Any();
        }
    }
}
