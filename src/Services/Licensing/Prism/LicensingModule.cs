/*
 * Registers LicenseStatus and LicenseService as container-wide singletons when Prism initializes
 * the module, so the service updates the same LicenseStatus instance that every other resolver
 * receives.
 */
using Prism.Modularity;
using Unity;
using Unity.Lifetime;

namespace Galroza.Services.Licensing.Prism
{
    public class LicensingModule : IModule
    {
        private readonly IUnityContainer _container;

        public LicensingModule(IUnityContainer container)
        {
            this._container = container;
        }


        public void Initialize()
        {
            _container.RegisterType<LicenseStatus>(new ContainerControlledLifetimeManager());
            _container.RegisterType<LicenseService>(new ContainerControlledLifetimeManager());
        }
    }
}
