/*
 * Replaces the main shell's content with a task-list display that runs migration tasks built from
 * the machine options loaded from disk. Before showing it, the registered window is deregistered
 * and the exit action is set to shut down the WPF application.
 */
using System;
using Galroza.Config;
using Galroza.HomeScreen;
using Galroza.Modern;
using Galroza.Screens.MainShell;
using Galroza.Services;
using Galroza.Services.FilePaths;
using Galroza.ViewModels;
using Galroza.WapMigration;
using Prism;
using Prism.Modularity;
using Prism.Regions;
using Unity;

namespace Galroza.Prism
{
    internal class MigrateToUwpModule : IModule
    {
        private readonly IUnityContainer _container;

        public MigrateToUwpModule(IUnityContainer container)
        {
            _container = container;
        }

        public void Initialize()
        {
            // Configuration is loaded from disk again here rather than resolved from the
            // container.
            var taskListDisplay = new TaskListDisplay(
                new TaskListDisplayViewModel(
                    new MigrationTaskList(
                            MachineConfigurationService.LoadConfiguration(Paths.WritablePath, Paths.ApplicationPath)
                            .Options),
                    () => { }, 
                    "Migrating to Windows 10 Version",
                    false));
            _container.Resolve<WindowOrchestrationService>().DeregisterRegisteredWindow();
            // Any exit routed through the wrapper now ends the whole application.
            _container.Resolve<ExitWrapper>().SetExitAction(() => System.Windows.Application.Current.Shutdown());
            _container.Resolve<Galroza.Screens.MainShell.MainShell>().DisplayContent = taskListDisplay;
        }
    }
}
