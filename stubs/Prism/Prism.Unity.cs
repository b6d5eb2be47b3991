// Stands in for Prism (Prism.Unity 6): the Unity bootstrapper and the navigation registration helper.

using System;
using Prism.Events;
using Prism.Modularity;
using Prism.Regions;
using Unity;
using Unity.Lifetime;

namespace Prism.Unity
{
    public static class UnityExtensions
    {
        public static IUnityContainer RegisterTypeForNavigation<T>(this IUnityContainer container, string name = null)
        {
            return container.RegisterType(typeof(object), typeof(T), name ?? typeof(T).Name);
        }
    }

    public abstract class UnityBootstrapper
    {
        public IUnityContainer Container { get; protected set; }

        protected IModuleCatalog ModuleCatalog { get; set; }

        protected object Shell { get; set; }

        /// <summary>
        /// Unlike Prism's UnityBootstrapper, Run here sets up no logger, service locator,
        /// view-model locator, region adapter mappings or default region behaviours, and it does
        /// not attach the region manager to the shell before InitializeShell.
        /// </summary>
        public void Run()
        {
            ModuleCatalog = CreateModuleCatalog();
            ConfigureModuleCatalog();
            Container = CreateContainer();
            ConfigureContainer();
            Shell = CreateShell();
            if (Shell != null)
                InitializeShell();
            InitializeModules();
        }

        protected virtual IModuleCatalog CreateModuleCatalog()
        {
            return new ModuleCatalog();
        }

        protected virtual void ConfigureModuleCatalog()
        {
        }

        protected virtual IUnityContainer CreateContainer()
        {
            return new UnityContainer();
        }

        protected virtual void ConfigureContainer()
        {
            Container.RegisterInstance(ModuleCatalog);
            RegisterTypeIfMissing(typeof(IEventAggregator), typeof(EventAggregator), true);
            RegisterTypeIfMissing(typeof(IRegionManager), typeof(RegionManager), true);
        }

        protected void RegisterTypeIfMissing(Type fromType, Type toType, bool registerAsSingleton)
        {
            if (Container.IsRegistered(fromType))
                return;

            if (registerAsSingleton)
                Container.RegisterType(fromType, toType, null, new ContainerControlledLifetimeManager());
            else
                Container.RegisterType(fromType, toType);
        }

        protected abstract object CreateShell();

        protected virtual void InitializeShell()
        {
        }

        protected virtual void InitializeModules()
        {
            foreach (var moduleType in ModuleCatalog.Modules)
                ((IModule) Container.Resolve(moduleType)).Initialize();
        }
    }
}
