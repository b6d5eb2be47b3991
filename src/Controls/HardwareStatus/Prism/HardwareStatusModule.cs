/*
 * Registers the hardware status icons, their view models, wizards and navigation views with Unity
 * and Prism, then starts hardware communication. Force status is always shown. Motor, e-stop and
 * remote icons, along with their wizards, are added only when
 * MachineOptions.MotionControllerEnabled is set. View models are container-controlled singletons,
 * so the views that regions create and the StatusContentsDecider share the same instances.
 * Initialize ends by publishing InitializeCommunications once all registrations are in place.
 */
using Galroza.Config;
using Galroza.Controls.HardwareStatus.Estop;
using Galroza.Controls.HardwareStatus.Force;
using Galroza.Controls.HardwareStatus.Motor;
using Galroza.Controls.HardwareStatus.Remote;
using Galroza.Infrastructure;
using Galroza.Infrastructure.Events;
using Galroza.Services.ForceCell.Intervention;
using Galroza.Services.ForceCell.MotorController;
using Galroza.Services.GameController;
using Unity;
using Unity.Injection;
using Unity.Lifetime;
using Prism.Events;
using Prism.Modularity;
using Prism.Regions;
using Prism.Unity;
using System.Collections.Generic;
using System.Linq;

namespace Galroza.Controls.HardwareStatus.Prism
{
    public class HardwareStatusModule : IModule
    {
        private IUnityContainer Container { get; }
        private IRegionManager RegionManager { get; }
        private IEventAggregator EventAggregator { get; }

        public HardwareStatusModule(
            IUnityContainer container,
            IRegionManager regionManager,
            IEventAggregator eventAggregator)
        {
            Container = container;
            RegionManager = regionManager;
            EventAggregator = eventAggregator;
        }


        public void Initialize()
        {
            #region Per-hardware display logic

            // Read once here to decide which registrations and region views to add.
            var options = Container.Resolve<MachineOptions>();

            // Force Hardware
            Container.RegisterType<ForceStatusIconViewModel>(new ContainerControlledLifetimeManager());

            // The region resolves the view from the container, and the view's constructor pulls in
            // the singleton view model registered above.
            RegionManager.RegisterViewWithRegion(RegionNames.HardwareStatusIconsRegion, typeof(ForceStatusIcon));

            // Everything in this block depends on motion control being enabled. When it is off, no
            // motor, e-stop or remote view model, wizard or icon is registered.
            if (options.MotionControllerEnabled)
            {
                // Home finding flow
                Container.RegisterType<IInterventionWizard>(
                    "homeFinding",
                    new ContainerControlledLifetimeManager(),
                    new InjectionFactory(c =>
                    {
                        // Registered under the name "homeFinding" so that it sits beside the
                        // unnamed IInterventionWizard. The motor view model factory below passes
                        // both, with the named one as its third argument.
                        return c.Resolve<HomeFindingInterventionWizard>();
                    })
                );

                // Motor Controller Hardware
                Container.RegisterType<MotorStatusIconViewModel>(new ContainerControlledLifetimeManager(),
                    new InjectionFactory(c => new MotorStatusIconViewModel(
                        c.Resolve<MotorControllerStateMachine>(),
                        c.Resolve<IInterventionWizard>(),
                        c.Resolve<IInterventionWizard>("homeFinding"))));

                // Estop
                Container.RegisterType<EstopStatusIconViewModel>(new ContainerControlledLifetimeManager());

                // Gamepad flow
                Container.RegisterType<IInterventionWizard>("remote", new ContainerControlledLifetimeManager(),
                    new InjectionFactory(c => new GameControllerInterventionWizard(c.Resolve<IControllerWrapperEvents>())));

                // Remote
                Container.RegisterType<RemoteStatusIconViewModel>(new ContainerControlledLifetimeManager(),
                    new InjectionFactory(c => new RemoteStatusIconViewModel(
                        c.Resolve<IControllerWrapperEvents>(),
                        c.Resolve<IInterventionWizard>("remote"))));

                RegionManager.RegisterViewWithRegion(RegionNames.HardwareStatusIconsRegion, typeof(MotorStatusIcon));
                RegionManager.RegisterViewWithRegion(RegionNames.HardwareStatusIconsRegion, typeof(EstopStatusIcon));
                RegionManager.RegisterViewWithRegion(RegionNames.HardwareStatusIconsRegion, typeof(RemoteStatusIcon));
            }

            #endregion

            #region Navigation to parameter views

            // These strings match the nameof values that the icon view models put in
            // WhereToNavigateTo, so renaming either view type also requires changing the string
            // here.
            Container.RegisterTypeForNavigation<InterventionStatus>("InterventionStatus");
            Container.RegisterTypeForNavigation<CommunicationsStateContents>("CommunicationsStateContents");

            #endregion

            #region Decision based on whether we are advanced or not

            // The factory runs on first resolve and its result is kept as a singleton, so the icon
            // list is fixed at that point.
            Container.RegisterType<StatusContentsDecider>(new ContainerControlledLifetimeManager(),
                new InjectionFactory(c =>
                {
                    // Reads the same option as the check above, so the list holds only view models
                    // that were registered.
                    var advancedMode = c.Resolve<MachineOptions>().MotionControllerEnabled;

                    // Icon order is Force first, then Motor, E-stop and Remote in advanced mode.
                    var icons = new List<Controls.StatusIcon.IStatusIconViewModel>
                    {
                        c.Resolve<ForceStatusIconViewModel>()
                    };

                    if (advancedMode)
                    {
                        icons.Add(c.Resolve<MotorStatusIconViewModel>());
                        icons.Add(c.Resolve<EstopStatusIconViewModel>());
                        icons.Add(c.Resolve<RemoteStatusIconViewModel>());
                    }

                    return new StatusContentsDecider(icons.ToArray(), c.Resolve<IRegionManager>());
                }));

            #endregion

            #region Motor controller connection

            // Published last, after every registration in this method has been made.
            EventAggregator.GetEvent<InitializeCommunications>().Publish();

            #endregion
        }
    }
}
