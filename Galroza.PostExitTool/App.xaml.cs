/*
 * Runs after the main software exits and carries out one follow-up action while a splash screen
 * shows progress. The command line gives a process id or "skip", an action name and, for the tool
 * actions, an executable to restart. WaitAndDoStuff maps the action to a ToolPath and waits for
 * that process to exit. It then backs up the database, prepares logs and starts the mailer, or
 * runs an elevated tool and relaunches the software, and shuts down five seconds later. Splash
 * text is built from a stored second line, so that line must be set before SetSplashMessage is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Galroza.Services.FilePaths;
using Galroza.SystemUtils;
using SplashScreen = Galroza.SystemUtils.SplashScreen;

namespace Galroza.PostExitTool
{
    /// <summary>
    /// Action chosen from the third command-line entry; WaitAndDoStuff dispatches on it once the
    /// watched process has exited.
    /// </summary>
    internal enum ToolPath
    {
        ErrorReport=0,
        Backup=1,
        InstallDriver=2,
        CodeSigning=3
    };

    /// <summary>
    ///     Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Null until App_OnStartup runs; SetSplashMessage dereferences it, so messages can only be
        /// set after startup.
        /// </summary>
        SplashScreen? _mainWindow;
        /// <summary>
        /// Prefix placed above every later splash message, e.g. "Performing Backup\nBacking up
        /// database".
        /// </summary>
        private string? _splashSecondLine = null;
        /// <summary>
        /// Set when the watched process never exits; WaitAndDoStuff then stops without running the
        /// action, because Shutdown has already been requested.
        /// </summary>
        private bool _processDidNotExit;
        
        /// <summary>
        /// The splash is shown before the arguments are checked, so a message box about bad
        /// arguments appears over a visible window.
        /// </summary>
        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            var args = Environment.GetCommandLineArgs();
            _mainWindow = new SplashScreen
            {
                Topmost = false,
            };
            _mainWindow.Show();

            // we must have at least an action, a pid, and a database path
            if (args.Length < 4)
            {
                Console.WriteLine("Not enough arguments!!1");
                MessageBox.Show("Not enough arguments!!1");
                Shutdown();
                return;
            }
            
            // Not awaited: the async void method keeps running on the UI thread after this handler
            // returns.
            WaitAndDoStuff(args);
        }

        /// <summary>
        /// Entry 0 of args is the executable path, so args[1] is the process id, args[2] the action
        /// and args[3] the executable to restart.
        /// </summary>
        private async void WaitAndDoStuff(IList<string> args)
        {
            var cmdToDo = args[2];

            ToolPath path;
            if (cmdToDo == "backup")
            {
                SetSplashSecondLine("Performing Backup");
                path = ToolPath.Backup;
            }
            else if (cmdToDo.StartsWith("reportError"))
            {
                SetSplashSecondLine("An error has occurred\nReporting it to the developer");
                path = ToolPath.ErrorReport;
            }
            else if (cmdToDo == "installDriver")
            {
                SetSplashSecondLine("Installing the controller driver");
                path = ToolPath.InstallDriver;
            }
            else if (cmdToDo == "codeSigning")
            {
                SetSplashSecondLine("Enabling Side Loading");
                path = ToolPath.CodeSigning;
            }
            else
            {
                Console.WriteLine("Unknown command: " + cmdToDo);
                MessageBox.Show("Unknown command: " + cmdToDo);
                Shutdown();
                return;
            }

            // Climbs two levels from this assembly's file, e.g. C:\A\B\tool.exe gives C:\A.
            var installationDirectory =
                Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            var databasePath = Paths.UwpWritablePath;
            SetSplashMessage("Waiting for software to exit...");
            
            var pidArg = args[1];
            var timer = new Stopwatch();
            timer.Start();
            await WaitForProcessToExit(pidArg);
            timer.Stop();
            // No Shutdown here; WaitForProcessToExit has already called it.
            if (_processDidNotExit) return;
            
            switch (path)
            {
                case ToolPath.ErrorReport:
                {
                    ReportError(installationDirectory, ExtractFormattedDate(cmdToDo));
                    break;
                }
                case ToolPath.Backup:
                {
                    await BackUpDatabase(databasePath, "manual");
                    break;
                }
                case ToolPath.InstallDriver:
                {
                    await RunToolThenRestart(installationDirectory, "Galroza.Tools.DriverInstaller", args[3]);
                    break;
                }
                case ToolPath.CodeSigning:
                {
                    await RunToolThenRestart(installationDirectory, "Galroza.Tools.CodeSigning", args[3]);
                    break;
                }
            }
            // Keeps the final splash message readable before the application closes.
            await Task.Delay(TimeSpan.FromSeconds(5));
            Shutdown();
        }

        /// <summary>
        /// "reportError|X" gives "X", "a|b|c" gives "b", and "reportError" gives null, so
        /// PrepareLogFile makes its own timestamp.
        /// </summary>
        private static string? ExtractFormattedDate(string cmdToDo)
        {
            string[] split = cmdToDo.Split('|');
            if (split.Length <= 1) return null;

            return split[1];
        }

        private async Task BackUpDatabase(string databasePath, string backupReason="manual")
        {
            SetSplashMessage("Backing up database");

            var dbFilename = Path.Combine("Resources", "DB.FDB");
            // ConfigureAwait(true) resumes on the UI thread, which the splash updates after this
            // await need.
            await FileLockChecker.WaitForLocksToClearUp(Path.Combine(databasePath, dbFilename), TimeSpan.FromSeconds(20), 250).ConfigureAwait(true);
            // {1} is the reason and {0} the current time on a 12-hour clock with AM/PM, giving
            // e.g. data_backup_manual_<date>_at_<time>.7z.
            var zipFilename = string.Format("data_backup_{1}_{0:yyyy_MM_dd}_at_{0:hh_mm_ss_tt}.7z", DateTime.Now, backupReason);

            // Names are relative to databasePath, and only files that exist there are passed to
            // the archiver.
            var filesToZip = new List<string> { dbFilename, "config.json", "queue.json", "datasyncoauth.json", Path.Combine("Resources", "MedicalWaiver.txt") }.Where(f => File.Exists(Path.Combine(databasePath, f)));
            var result = await ZipCreator.CompressWith7Zip(
                databasePath,
                filesToZip,
                zipFilename).ConfigureAwait(true);
            // A return value of 0 counts as success; any other value is reported as failure.
            var backupResult = result == 0 ? "Backup Complete" : "Backup Failed";
            SetSplashSecondLine(backupResult);
            SetSplashMessage("Start the app again to continue.");
        }

        private async Task WaitForProcessToExit(string pidArg)
        {
            // "skip" starts the action without waiting for any process.
            if (pidArg != "skip")
            {
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id; the
                    // catch below treats this as already exited, so the action proceeds.
                    var exited = await ProcessExtensions.WaitGracefullyForProcessExit(
                        Process.GetProcessById(Convert.ToInt32(pidArg)));
                    if (!exited)
                    {
                        MessageBox.Show("Software didn't exit after much nudging.");
                        _processDidNotExit = true;
                        Shutdown();
                        return;
                    }
                }
                catch (ArgumentException)
                { }
            }
        }

        private void SetSplashSecondLine(string secondLine)
        {
            _splashSecondLine = secondLine;
        }

        private void SetSplashMessage(string message)
        {
            // The second line is used only when it is non-empty; otherwise the message stands
            // alone.
            _mainWindow.Message = !string.IsNullOrEmpty(_splashSecondLine) 
                ? _splashSecondLine + "\n" + message 
                : message;
        }

        private void ReportError(string installationDirectory, string? extractedFormattedDate)
        {
            SetSplashMessage("Waiting for logs...");
            // Logs are renamed before the mailer starts, so the mailer is launched after the dated
            // files exist.
            PrepareLogFile(installationDirectory, extractedFormattedDate);
            RunMailer(installationDirectory);
        }

        private async Task RunToolThenRestart(string installationDirectory, string toolName, string exeToRestart)
        {
            SetSplashMessage("Waiting for " + toolName + "...");
            try
            {
                // Each tool sits in a sibling folder of the installation directory, as
                // <installationDirectory>\..\<toolName>\<toolName>.exe.
                var toolDir = Path.Combine(installationDirectory, "..", toolName);
                // The "runas" verb with shell execute asks for elevation; if the user declines,
                // the exception is caught below and no restart happens.
                var tool = Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(toolDir, toolName + ".exe"),
                    WorkingDirectory = toolDir,
                    UseShellExecute = true,
                    Verb = "runas"
                });
                // Process.Start can return null; the restart then goes ahead without waiting.
                if (tool != null)
                {
                    await tool.WaitForExitAsync();
                }

                SetSplashMessage("Starting the software again...");
                // The restarted executable comes from args[3] and is resolved against the
                // installation directory.
                Process.Start(new ProcessStartInfo { WorkingDirectory = installationDirectory, FileName = Path.Combine(installationDirectory, exeToRestart) });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not run " + toolName + ": " + ex.Message);
            }
        }

        private static void RunMailer(string installationDirectory)
        {
            // Avoids a second mailer instance when one is already open.
            if (Process.GetProcessesByName("Galroza.Mailer").Any()) return; // don't launch if already running

            try
            {
                var galrozaKioskDir = Path.Combine(installationDirectory, "..", "Galroza.Mailer");
                var galrozaKioskExe = Path.Combine(galrozaKioskDir, "Galroza.Mailer.exe");
                Process.Start(new ProcessStartInfo { WorkingDirectory = galrozaKioskDir, FileName = galrozaKioskExe });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not start mailer: " + ex.Message);
            }
        }

        private void PrepareLogFile(string installationDirectory, string? extractedFormattedDate)
        {
            SetSplashMessage("Preparing log files...");
            // The fallback timestamp also includes hundredths of a second.
            var date = extractedFormattedDate ?? string.Format("{0:yyyy_MM_dd}_at_{0:hh_mm_ss_ff_tt}", DateTime.Now);
            var sourcePath = Path.Combine(installationDirectory!, "exceptionlog.txt");
            if (File.Exists(sourcePath))
            {
                // The log is copied, so exceptionlog.txt stays in place.
                File.Copy(sourcePath, Path.Combine(installationDirectory, "exceptionlog_" + date + ".txt"));
            }

            var dumpPath = Path.Combine(installationDirectory, "dumpfile.dmp");
            if (File.Exists(dumpPath))
            {
                // The dump is moved rather than copied, so a later run will not find it again.
                File.Move(dumpPath, Path.Combine(installationDirectory, "dumpfile_" + date + ".dmp"));
            }
        }
    }
}
