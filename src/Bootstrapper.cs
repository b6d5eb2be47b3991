/*
 * Starts the WPF application on Prism with a Unity container: it picks the modules to load,
 * registers the services that must be one instance, and builds a maximised window around the
 * resolved main shell, which it then registers and shows. The base bootstrapper configures the
 * container before it creates the shell, so the singletons exist when CreateShell resolves
 * MainShell. InitializeShell works on the window that CreateShell returned.
 */
using System;
using System.Windows;
using Galroza.Controls.HardwareStatus.Prism;
using Galroza.Data.Wpf;
using Galroza.HomeScreen;
using Galroza.Internal;
using Galroza.Prism;
using Galroza.Screens.MainShell;
using Galroza.Services;
using Galroza.Services.DataFixes.Prism;
using Galroza.Services.ErrorReporting.Prism;
using Galroza.Services.Licensing.Prism;
using Galroza.Services.Session;
using Galroza.StartupServices;
using Galroza.Updater.Prism;
using Galroza.WorkScheduler;
using Prism.Unity;
using Unity;
using Unity.Lifetime;

namespace Galroza
{
    public class Bootstrapper : UnityBootstrapper
    {
        /// <summary>
        ///     The modules in the order they are initialised: each one uses what the ones before it registered,
        ///     and HardwareStatusModule starts the hardware communications, so it comes last.
        /// </summary>
        public static readonly Type[] ModuleOrder =
        {
            typeof(WorkSchedulerModule),
            typeof(ErrorReportingModule),
            typeof(GalrozaDatabaseInitializationModule),
            typeof(LicensingModule),
            typeof(StartupConfigurationModule),
            typeof(AutomaticUpdateModule),
            typeof(InitializeExceptionListenersModule),
            typeof(DataFixesModule),
            typeof(StartupModule),
            typeof(HardwareStatusModule)
        };

        /// <summary>
        ///     The services that are resolved in several places and must be one instance (the shell is registered as it is made).
        /// </summary>
        public static void RegisterSingletons(IUnityContainer container)
        {
            container.RegisterType<SessionManager>(new ContainerControlledLifetimeManager());
            container.RegisterType<ExitWrapper>(new ContainerControlledLifetimeManager());
            container.RegisterType<WindowOrchestrationService>(new ContainerControlledLifetimeManager());
        }

        protected override void ConfigureModuleCatalog()
        {
            // The flag is read from a new instance; when it is set, only the migration module is
            // catalogued and none of the modules in ModuleOrder are added.
            if (new LegacyAppWapPreparationStatusFlashBar().ShouldShowMigrationOnly)
            {
                ModuleCatalog.AddModule(typeof(MigrateToUwpModule));
                return;
            }

            // Added in ModuleOrder's sequence, which its summary gives as the initialisation
            // order.
            foreach (var module in ModuleOrder)
            {
                ModuleCatalog.AddModule(module);
            }
        }

        protected override void ConfigureContainer()
        {
            // The base registrations go in first, so the singletons are added to a fully
            // configured container.
            base.ConfigureContainer();
            RegisterSingletons(Container);
        }

        protected override object CreateShell()
        {
            // Runs before MainShell is resolved and placed in the window.
            ScalingInitializationService.InitializeScaling();
            var mainShell = Container.Resolve<MainShell>();
            // Registering the resolved instance makes later resolutions of MainShell return this
            // same object, not a new one.
            Container.RegisterInstance(mainShell);
            return new Window
            {
                Content = mainShell,
                WindowState = WindowState.Maximized
            };
        }

        protected override void InitializeShell()
        {
            // Shell holds the Window built in CreateShell, so the cast holds.
            var window = (Window)Shell;
            // The orchestration service is a singleton, so every resolver sees this registration.
            Container.Resolve<WindowOrchestrationService>().RegisterWindow(window);
            Application.Current.MainWindow = window;
            TouchEventsNotifier.StartListening(window);
            window.Show();
        }
    }
}
