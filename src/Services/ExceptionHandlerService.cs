/*
 * Handles crashes from both the AppDomain and the WPF dispatcher. Each handler appends the
 * exception to a log file, spools a crash report through the mailer if one is set, and launches a
 * separate post-exit tool to report the error. If no reporter was started it shows the user a
 * message box, then runs exit cleanup and shuts the process down. Machine options, window
 * orchestrator, mailer and exit action arrive through setters after construction, so any of them
 * may still be null during a crash, and each use checks for that. _reporterStarted ties the steps
 * together: it suppresses the message box and any second reporter launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Galroza.Config;
using Galroza.Data;
using Galroza.Data.Domain;
using Galroza.Model;
using Galroza.Services.ErrorReporting;
using Galroza.Services.FilePaths;
using Galroza.Util.Extensions;
using Galroza.Util.NotifyException;

namespace Galroza.Services
{
    public class ExceptionHandlerService
    {
        private Action _exitAction;
        private MachineOptions _machineOptions;
        private bool _reporterStarted = false;
        private WindowOrchestrationService _orchestrator;
        private ISpoolingMailer _mailer;

        public ExceptionHandlerService(Action exitAction = null)
        {
            SetExitAction(exitAction);
        }

        public void SetExitAction(Action exitAction)
        {
            _exitAction = exitAction;
        }

        public void SetMachineOptions(MachineOptions machineOptions)
        {
            _machineOptions = machineOptions;
        }

        public void SetWindowOrchestrator(WindowOrchestrationService orchestrator)
        {
            _orchestrator = orchestrator;
        }

        public void SetMailer(ISpoolingMailer mailer)
        {
            _mailer = mailer;
        }

        public void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // With a debugger attached the handler returns at once and leaves the exception to the
            // debugger.
            if (Debugger.IsAttached)
            {
                return;
            }

            var exception = (Exception) e.ExceptionObject;
            LogException(exception);
            if (!_reporterStarted)
            {
                MessageBox.Show("An unexpected error has occurred.  A log has been made to help us find and fix the problem.");
            }

            PerformExitAction();

            // Exit code 1 ends the process right after cleanup.
            Environment.Exit(1);
        }

        private void PerformExitAction()
        {
            // The registered window is deregistered before the exit action runs.
            _orchestrator?.DeregisterRegisteredWindow();
            _exitAction?.Invoke();
        }

        private void LogException(Exception exception)
        {
            // With options loaded and a debugger attached, the log is shown in a message box
            // instead of written to file. Marking the reporter as started stops the handler from
            // also showing its generic message.
            if (_machineOptions != null && Debugger.IsAttached)
            {
                MessageBox.Show(exception.NiceLog(), "An unhandled exception occurred....");
                _reporterStarted = true;
                return;
            }

            var logMessage = exception.NiceLog();
            // Opened in append mode, so the logs of earlier crashes stay in exceptionlog.txt.
            using (var writer = new StreamWriter(Paths.WritablePath + "\\exceptionlog.txt", true))
            {
                writer.Write(logMessage);
                writer.Flush();
                writer.Close();
            }

            if (_mailer != null)
            {
                var appVersion = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);
                var formattingTask = MakeMessage(_mailer, logMessage, appVersion);
                // Waits at most 6000 ms for spooling. On timeout the reporter is started with no
                // spooled result.
                var success = formattingTask.Wait(6000);
                RunErrorReporter(success ? formattingTask.Result : null);
            }
        }

        private static Task<string> MakeMessage(ISpoolingMailer mailer, string logMessage, Version appVersion)
        {
            // The cast requires the mailer to be a SpoolingErrorMailer; any other ISpoolingMailer
            // throws InvalidCastException here.
            return ((SpoolingErrorMailer) mailer).SpoolCrashLog(Paths.WritablePath, logMessage, appVersion);
        }

        private void RunErrorReporter(string formattedBit = null)
        {
            // The reporter needs loaded machine options and is never started without them.
            if (_machineOptions == null)
            {
                // Horrible error occurred before MachineOptions could be loaded, just stop here.
                return;
            }

            if (_reporterStarted)
            {
                return;
            }

            // Any spooled result is appended to the report command after a pipe, giving
            // "reportError|" plus the result; with no result the argument is just "reportError".
            var mailBit = formattedBit == null ? "" : "|" + formattedBit;
            // The tool gets three arguments: this process's id, the report command, and the
            // launcher executable name.
            var start = new ProcessStartInfo
            {
                FileName = @"UpdateTool\Galroza.PostExitTool.exe",
                WorkingDirectory = Paths.WritablePath,
                Arguments = string.Format("{0} {1} GALROZALauncher.exe", Process.GetCurrentProcess().Id,
                    "reportError" + mailBit)
            };
            Process.Start(start);
            // Set only after the start, so later crashes in this process launch no second reporter
            // and skip the message box.
            _reporterStarted = true;
        }

        public void UnhandledDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                return;
            }

            var exception = e.Exception;
            LogException(exception);
            if (!_reporterStarted)
            {
                MessageBox.Show("An unexpected error has occurred.  A log has been made to help us find and fix the problem.");
            }

            PerformExitAction();

            // Prevent default unhandled exception processing
            e.Handled = true;
            // Exit code -1, passed through WPF's shutdown instead of Environment.Exit.
            Application.Current.Shutdown(-1);
        }
    }
}
