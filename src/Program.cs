/*
 * Runs the application's startup and shutdown sequence. Startup wires the state machine's events
 * and initializes the embedded Chromium browser. When no debugger is attached it also installs
 * global exception handling, then it starts the update and controller loops on the scheduler and
 * finally publishes a request to mail out waiting messages. Shutdown runs through CloseAll, which
 * the constructor hands to the exit wrapper, so exits routed through that wrapper tear down the
 * state machine, the scheduler, the browser and the app in a fixed order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Galroza.Infrastructure.Events;
using Galroza.Services;
using Galroza.Services.ErrorReporting;
using Galroza.Services.GameController;
using Galroza.Services.DataSync;
using Galroza.Updater;
using Galroza.Util.Wpf;
using Galroza.Services.FilePaths;
using Galroza.SystemUtils;
using Galroza.WorkScheduler;
using CefSharp;
using CefSharp.Wpf;

namespace Galroza
{
    internal class Program
    {
        private readonly GalrozaStateMachine _fsm;
        private readonly global::Prism.Events.IEventAggregator _eventAggregator;
        private readonly ExitWrapper _exitWrapper;
        private readonly ISpoolingMailer _mailer;
        private readonly WindowOrchestrationService _windowOrchestrator;
        private readonly AppLifetimeWorkScheduler _scheduler;
        private readonly CombinedAutomaticUpdateTask _updateJob;
        private readonly ControllerWrapperCheckTask _controllerJob;
        /// <summary>
        /// Set on the first CloseAll call so that later exit requests return immediately instead of
        /// shutting down twice.
        /// </summary>
        private bool _isClosingAll;

        public Program(CombinedAutomaticUpdateTask updateJob, ControllerWrapperCheckTask controllerJob, AppLifetimeWorkScheduler scheduler, GalrozaStateMachine fsm, global::Prism.Events.IEventAggregator eventAggregator, ExitWrapper exitWrapper, ISpoolingMailer mailer,
            WindowOrchestrationService windowOrchestrator)
        {
            _updateJob = updateJob;
            _controllerJob = controllerJob;
            _scheduler = scheduler;
            _fsm = fsm;
            _eventAggregator = eventAggregator;
            _exitWrapper = exitWrapper;
            _mailer = mailer;
            _windowOrchestrator = windowOrchestrator;
            // Exits requested through the wrapper end up in CloseAll.
            exitWrapper.SetExitAction(CloseAll);
        }

        public void Startup()
        {
            _fsm.SubscribeToAppEvents();
            _fsm.InitTransitioningWindowStuff();

            InitCef();
            
            // Setup the Global Exception Handler.
            if (!Debugger.IsAttached)
            {
                AppDomain.CurrentDomain.UnhandledException += App.ExceptionService.UnhandledException;
                System.Windows.Application.Current.DispatcherUnhandledException += App.ExceptionService.UnhandledDispatcherException;
            }

            // Also skipped under a debugger, matching the handler registration above, so the
            // exception service is only configured when its handlers are installed.
            if (!Debugger.IsAttached)
            {
                App.ExceptionService.SetWindowOrchestrator(_windowOrchestrator);
                App.ExceptionService.SetExitAction(_exitWrapper.Exit);
                App.ExceptionService.SetMailer(_mailer);
            }

                
            StartBackgroundJobs();

            // Published last, once exception handling and the background jobs are in place.
            _eventAggregator.GetEvent<MailOutStragglingMessages>().Publish();
        }

        private static void InitCef()
        {
            // The cache folder is created up front under the writable path and passed to CEF as
            // its cache location.
            var cachePath = Path.Combine(Paths.WritablePath, "cache");
            if (!Directory.Exists(cachePath))
            {
                Directory.CreateDirectory(cachePath);
            }
            var settings = new CefSettings
            {
                UserAgent = "GALROZA Software WorkingTouch Version " + Assembly.GetEntryAssembly()?.GetName().Version,
                CachePath = cachePath
            };
            settings.CefCommandLineArgs.Add("disable-usb-keyboard-detect", "1");
            // Set before Cef.Initialize. If there is no entry assembly, the version part of the
            // user agent above is empty.
            CefSharpSettings.LegacyJavascriptBindingEnabled = true;
            Cef.Initialize(settings);
            CefSharpSettings.ShutdownOnExit = true;
        }

        private void StartBackgroundJobs()
        {
            // The update job repeats every 10 minutes; the controller job, when one was injected,
            // repeats every 5 ms.
            _scheduler.RunJob(new TaskLoopRunningJob(_updateJob.Run, TimeSpan.FromMinutes(10), true));
            if (_controllerJob != null)
            {
                _scheduler.RunJob(new TaskLoopRunningJob(_controllerJob.Run, TimeSpan.FromMilliseconds(5), false));
            }
        }

        /// <summary>
        /// Order matters: the state machine is told first, then the scheduler's jobs stop, then
        /// interesting data is emailed. Only after that are CEF shut down, the app's mutex released
        /// and the WPF application shut down.
        /// </summary>
        private void CloseAll()
        {
            if (_isClosingAll)
            {
                return;
            }

            _isClosingAll = true;
            // The stopwatch is never reset, so each Start resumes it and the second and third
            // logged times are running totals. For example, 120 ms followed by 300 ms means the
            // scheduler took 180 ms.
            var swA = new Stopwatch();
            Trace.WriteLine("Shutting down...timing it...");
            swA.Start();

            _fsm.HandleShuttingDown();
            swA.Stop();
            Trace.WriteLine("ExerciseMetrics Stopped in: " + swA.ElapsedMilliseconds + " ms");

            swA.Start();
            _scheduler.Shutdown();
            swA.Stop();
            Trace.WriteLine($"All other long running tasks stopped in: {swA.ElapsedMilliseconds} ms");

            // pass # – some GALROZA data got un-synced during shutdown, because we'd already checked for un-synced data
            swA.Start();
            _fsm.EmailIfInteresting("Interesting data on shutdown");
            swA.Stop();
            Trace.WriteLine($"Ran 'EmailIfInteresting' in: {swA.ElapsedMilliseconds} ms");

            Cef.Shutdown();
            // Only the App subclass holds the mutex, so other Application types skip the release.
            if (System.Windows.Application.Current is App app)
            {
                app.ReleaseMutex();
            }
            System.Windows.Application.Current.Shutdown();
        }
        
        /// <summary>
        /// Starts the external debugger tool against this process, then polls every 10 ms for up to
        /// 8 seconds for it to attach. It returns early if a debugger is already attached or
        /// attaches in that window, and otherwise simply carries on.
        /// </summary>
        private static void LaunchDebugger()
        {
            if (Debugger.IsAttached)
            {
                return;
            }

            var (applicationDirectory, writableDirectory, applicationFile) = GetApplicationPaths();

            var pid = Process.GetCurrentProcess().Id;
            RunTheDebugger(applicationDirectory, writableDirectory, applicationFile, pid);


            // Now, wait for it to attach
            var started = DateTime.Now;
            var duration = DateTime.Now - started;
            while (duration.TotalSeconds < 8)
            {
                if (Debugger.IsAttached)
                {
                    return;
                }
                Thread.Sleep(10);
                duration = DateTime.Now - started;
            }
        }

        /// <summary>
        /// Returns the tool's directory, the directory it runs in, and the tool's file name.
        /// </summary>
        private static (string applicationPath, string writablePath, string applicationFile) GetApplicationPaths()
        {
            return (Paths.ApplicationPath, Paths.WritablePath, "Galroza.Tools.Debugger.exe");
        }

        private static void RunTheDebugger(string applicationDirectory, string writableDirectory, string applicationFile, int pid)
        {
            // The tool receives /attach with this process id, for example /attach 4312.
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(applicationDirectory, applicationFile),
                WorkingDirectory = writableDirectory,
                Arguments = $"/attach {pid}"
            });
        }
    }
}
