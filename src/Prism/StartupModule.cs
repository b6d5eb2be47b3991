/*
 * Sets the UI language and explicit shutdown for the whole application, picks a controller
 * wrapper, registers controller detection, then resolves the update, scheduling and notification
 * services and hands them to Program, whose Startup begins running the app. It resolves the state
 * machine and machine options, so the startup configuration module must already have registered
 * them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using Galroza.Config;
using Galroza.Modern;
using Galroza.Model;
using Galroza.Screens.MainShell;
using Galroza.Services;
using Galroza.Services.ControllerDetection;
using Galroza.Services.DataFixes;
using Galroza.Services.DataSync;
using Galroza.Services.DataSync.Downloader;
using Galroza.Services.DataSync.ExerciseSets;
using Galroza.Services.DataSync.OAuth.Flow;
using Galroza.Services.DataSync.RangeOfMotion;
using Galroza.Services.ErrorReporting;
using Galroza.Services.FilePaths;
using Galroza.Services.ForceCell;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Services.ForceCell.Wpf;
using Galroza.Services.GameController;
using Galroza.Services.OperationsNotification;
using Galroza.StartupServices;
using Galroza.SystemUtils;
using Galroza.WorkScheduler;
using Unity;
using Unity.Injection;
using Unity.Lifetime;
using Prism.Events;
using Galroza.Updater;
using Galroza.ViewModels;
using Microsoft.Win32;
using Prism.Modularity;

namespace Galroza.Prism
{
    internal class StartupModule : IModule
    {
        public StartupModule(IUnityContainer container)
        {
            Container = container;
        }

        private IUnityContainer Container { get; }

        public void Initialize()
        {
            // Overrides the default Language of every FrameworkElement with the current culture's
            // IETF tag, so WPF formats bound numbers and dates for the user's locale instead of
            // its en-US default.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            // shut down only when explicitly requested
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var wrapper = Container.Resolve<ExitWrapper>();
            // kickoff state machine
            var fsm = Container.Resolve<GalrozaStateMachine>();
            var options = Container.Resolve<MachineOptions>();
            // A dev box gets the keyboard wrapper and other machines get the DirectInput
            // controller wrapper; the same object is registered under both interfaces.
            var windowsController = options.IsDevBox()
                ? (ControllerWrapperBase)new KeyboardControllerWrapper()
                : new Galroza.Services.GameController.MotionInJoyDirectInputControllerWrapper();
            Container.RegisterInstance<IControllerWrapperCheck>(windowsController);
            Container.RegisterInstance<IControllerWrapperEvents>(windowsController);
            // Singleton factory that runs on the first resolve: it returns null when the motion
            // controller is disabled, otherwise it builds the handler and starts it before
            // returning.
            Container.RegisterType<ControllerDetectionHandler>(
                new ContainerControlledLifetimeManager(),
                new InjectionFactory(c => {
                    if (c.Resolve<MachineOptions>().MotionControllerEnabled)
                    {
                        var appCloseController =
                            new ControllerDetectionHandler(
                                new WmiPsMoveNavControllerDetector(),
                                Container.Resolve<IControllerWrapperEvents>());
                        appCloseController.Start();
                        return appCloseController;
                    }
                    return null;
                }));

            // Resolved only with a motion controller; otherwise Program receives null for this
            // task.
            var controllerWrapperCheckTask = options.MotionControllerEnabled 
                ? Container.Resolve<ControllerWrapperCheckTask>() 
                : null;

            var combinedTask = Container.Resolve<CombinedAutomaticUpdateTask>();

            // The subscription is made before Program starts, so it is already in place when
            // startup begins.
            Container.Resolve<OpsNotificationInitializer>().SubscribeToInitOpsNotification();

            // Resolved, then registered as an instance so later resolves return this same
            // scheduler rather than a new one.
            var scheduler = Container.Resolve<AppLifetimeWorkScheduler>();
            Container.RegisterInstance(scheduler);

            var program = new Program(combinedTask,
                                      controllerWrapperCheckTask,
                                      scheduler,
                                      fsm,
                                      Container.Resolve<IEventAggregator>(),
                                      wrapper,
                                      Container.Resolve<ISpoolingMailer>(),
                                      Container.Resolve<WindowOrchestrationService>());

            // Called last, after every registration above is in place.
            program.Startup();
        }
    }
}
