/*
 * Loads the machine configuration and registers it, its options, release-notes and license status
 * singletons and the state machine in the container, then configures logging and the jank logger.
 * MotionControllerEnabled selects one of two hardware layouts. With a motion controller, a motor
 * controller state machine and a load cell share one dual-stream accumulator registered under four
 * interfaces. Without one, a single-stream accumulator feeds the load cell alone and the motor
 * controller resolves to null. Both layouts seed device discovery with remembered port names and
 * register their own intervention wizard, and modules that later resolve these types depend on
 * this one having run.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Galroza.Behaviors;
using Galroza.Config;
using Galroza.HomeScreen;
using Galroza.Infrastructure;
using Galroza.Infrastructure.Events;
using Galroza.Model;
using Galroza.Services;
using Galroza.Services.ErrorReporting;
using Galroza.Services.FilePaths;
using Galroza.Services.ForceCell;
using Galroza.Services.ForceCell.Calibration;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Intervention;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.ForceCell.MotorController.EventStream;
using Galroza.Services.ForceCell.Orchestrator;
using Galroza.Services.ForceCell.Statistics;
using Galroza.Services.ForceCell.Wpf;
using Galroza.Services.GameController;
using Galroza.StartupServices;
using Galroza.SystemUtils;
using Galroza.Updater;
using Galroza.ViewModels;
using Galroza.WorkScheduler;
using Prism.Events;
using Prism.Modularity;
using Unity;
using Unity.Injection;
using Unity.Lifetime;
using Serilog;

namespace Galroza.Prism
{
    internal class StartupConfigurationModule : IModule
    {
        private readonly IUnityContainer _container;

        public StartupConfigurationModule(IUnityContainer container)
        {
            _container = container;
        }

        public void Initialize()
        {
            // Read from the writable and application paths; both the configuration and its Options
            // object are registered as instances, so every later resolve shares them.
            var runtimeConfiguration = MachineConfigurationService.LoadConfiguration(Paths.WritablePath, Paths.ApplicationPath);
            var machineOptions = runtimeConfiguration.Options;
            _container.RegisterInstance(runtimeConfiguration);
            _container.RegisterInstance(machineOptions);
            // ContainerControlledLifetimeManager makes this a singleton: the factory runs on the
            // first resolve only, so the release-version file is read lazily and just once.
            _container.RegisterType<IReleaseNotesStatus>(new ContainerControlledLifetimeManager(),
                                                         new InjectionFactory(container =>
                                                                              {
                                                                                  var lastReleaseSeen =
                                                                                      ReleaseVersionIO
                                                                                          .Load(ReleaseVersionIO
                                                                                                    .GetFilename(
                                                                                                                 Paths.
                                                                                                                     WritablePath));
                                                                                  var status = new ReleaseNotesStatus()
                                                                                  {
                                                                                      LastReleaseNotesShown =
                                                                                          lastReleaseSeen
                                                                                  };
                                                                                  return (IReleaseNotesStatus)status;
                                                                              })
                );
            // Same lazy singleton pattern, reading the license code file on the first resolve.
            _container.RegisterType<ILicenseCodeStatus>(new ContainerControlledLifetimeManager(),
                                                         new InjectionFactory(container =>
                                                                              {
                                                                                  var licenseCode =
                                                                                      LicenseCodeIO
                                                                                          .Load(LicenseCodeIO
                                                                                                    .GetFilename(
                                                                                                                 Paths.
                                                                                                                     WritablePath));
                                                                                  var status = new LicenseCodeStatus
                                                                                  {
                                                                                      LicenseCode =
                                                                                          licenseCode
                                                                                  };
                                                                                  return (ILicenseCodeStatus)status;
                                                                              })
                );
            // Singleton registration, so every resolve shares one flash bar.
            _container.RegisterType<LegacyAppWapPreparationStatusFlashBar>(new ContainerControlledLifetimeManager());

            // Receives the container itself and is registered as an instance before anything
            // resolves it, so the exception-listener and startup modules get this same object.
            var stateMachine = new GalrozaStateMachine(_container);
            _container.RegisterInstance(stateMachine);

            // Machine options go to the exception service only when no debugger is attached.
            if (!Debugger.IsAttached)
            {
                App.ExceptionService.SetMachineOptions(machineOptions);
            }

            // Global Serilog logger writes Debug level and above to the debug output.
            Log.Logger = new LoggerConfiguration()
                        .MinimumLevel.Debug()
                        .WriteTo.Debug()
                        .CreateLogger();

            // The Verbose option selects the file-based jank logger; otherwise entries are kept in
            // memory.
            IJankLogger jankLogger = machineOptions.Verbose ? (IJankLogger)new LogFileJankLogger() : new InMemoryJankLogger();
            _container.RegisterInstance(jankLogger);

            // One metrics instance is shared by the accumulators and the level-3 calibration
            // detector built below.
            IExerciseMetrics metrics = new ExerciseMetrics();
            _container.RegisterInstance(metrics);

            if (machineOptions.MotionControllerEnabled)
            {
                stateMachine.SetMachineRangeOfMotion();
                HardwareFindResultFactory.SetMachineRangeOfMotion(_container.Resolve<RangeOfMotion>("machineConstraints"));

                // Empty or null names are skipped, so the list holds zero, one or two entries, for
                // example a remembered port plus a remembered motion controller gives two.
                var responsePortsRemembered = new List<string>();
                if (!string.IsNullOrEmpty(machineOptions.RememberedPortName))
                 {
                    responsePortsRemembered.Add(machineOptions.RememberedPortName);
                }
                if (!string.IsNullOrEmpty(machineOptions.RememberedMotionController))
                {
                    responsePortsRemembered.Add(machineOptions.RememberedMotionController);
                }
                // This layout discovers devices through serial-only discovery, unlike the
                // dual-type discovery used in the single-stream layout.
                var dataSourceState = new DataSourceState(SerialOnlyDiscovery.DiscoverDevices, responsePortsRemembered);
                _container.RegisterInstance(dataSourceState);

                // Work is marshalled to the UI thread through the invoker, and the RS-232 flag
                // comes straight from machine options.
                var motorController = new MotorControllerStateMachine(
                    WpfOrchestrator.UiThreadInvoker,
                    _container.Resolve<IJankLogger>(),
                    EventStreamOrchestrator.Build,
                    WpfOrchestrator.Build<MotorControllerReadResult>,
                    dataSourceState,
                    new PowerManagementHandler(),
                    machineOptions.MotorControllerIsRs232);

                // One accumulator combines motor controller and load cell readings; registering it
                // under four interfaces lets position, force, load-cell and motor-controller
                // consumers share the same object.
                var accumulator = new DualStreamReadingAccumulator(metrics, motorController, WpfOrchestrator.UiThreadInvoker);
                _container.RegisterInstance<IPositionSource>(accumulator);
                _container.RegisterInstance<IForceSource>(accumulator);
                _container.RegisterInstance<ILoadCellAccumulator>(accumulator);
                _container.RegisterInstance<IMotorControllerAccumulator>(accumulator);

                // The boolean argument is false here and true in the single-stream layout, and
                // calibration uses the global-state detector rather than the level-3 one.
                var loadCell = new LoadCellStateMachine(WpfOrchestrator.UiThreadInvoker,
                                                        WpfOrchestrator.Build<ForceCellReadResult>,
                                                        jankLogger,
                                                        machineOptions,
                                                        new GlobalStateCalibrationDetector(),
                                                        accumulator,
                                                        false,
                                                        dataSourceState,
                                                        new PowerManagementHandler());

                _container.RegisterInstance(motorController);
                _container.RegisterInstance(loadCell);

                // Dual-source wizard registered as a singleton for this layout.
                _container.RegisterType<IInterventionWizard, DualSourceInterventionWizard>(new ContainerControlledLifetimeManager());

                // Prism runs the handler on the UI thread, and the final true keeps a strong
                // reference so the lambda stays subscribed. Options are re-resolved at event time,
                // and the machine is retracted only when the motion controller is enabled and a
                // machine type other than None is set.
                _container.Resolve<IEventAggregator>().GetEvent<ReadyForWorkoutSummary>().Subscribe(
                                                                             () =>
                                                                             {
                                                                                 var options = _container.Resolve<MachineOptions>();
                                                                                 if (options.MotionControllerEnabled && options.MachineType != MachineType.None)
                                                                                     _container.Resolve<MotorHandler>().RetractMachine();
                                                                             },
                                                                             ThreadOption.UIThread,
                                                                             true);

                // Returning here skips the single-stream setup that follows.
                return;
            }

            // With no motor controller, the accumulator takes only the metrics and the UI-thread
            // invoker.
            var singleAccumulator = new SingleStreamReadingAccumulator(metrics,
                                                                       WpfOrchestrator.UiThreadInvoker);
            
            // Only the remembered port name is used; the remembered motion controller is ignored
            // in this layout.
            var responsePortsRemembered2 = new List<string>();
            if (!string.IsNullOrEmpty(machineOptions.RememberedPortName))
            {
                responsePortsRemembered2.Add(machineOptions.RememberedPortName);
            }

            // Singleton factory returning null, so resolving MotorControllerStateMachine in this
            // layout yields null instead of Unity constructing one.
            _container.RegisterType<MotorControllerStateMachine>(new ContainerControlledLifetimeManager(), new InjectionFactory(c =>
            {
                return null;
            }));

            var dataSourceState2 = new DataSourceState(DualTypeDiscovery.DiscoverDevices, responsePortsRemembered2);
            _container.RegisterInstance(dataSourceState2);
            // Uses the level-3 calibration detector built from the shared metrics and machine
            // options.
            _container.RegisterInstance(new LoadCellStateMachine(WpfOrchestrator.UiThreadInvoker,
                                                        WpfOrchestrator.Build<ForceCellReadResult>,
                                                        _container.Resolve<IJankLogger>(),
                                                        machineOptions,
                                                        new Level3CalibrationDetector(metrics, machineOptions),
                                                        singleAccumulator,
                                                        true,
                                                        dataSourceState2,
                                                        new PowerManagementHandler()));

            // Only ILoadCellAccumulator is registered here; position, force and motor-controller
            // accumulator interfaces are left unregistered in this layout.
            _container.RegisterInstance<ILoadCellAccumulator>(singleAccumulator);

            // Single-source wizard registered as a singleton.
            _container.RegisterType<IInterventionWizard, SingleSourceInterventionWizard>(new ContainerControlledLifetimeManager());
        }
    }
}
