using Prism.Modularity;
using Microsoft.Practices.Unity;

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
        }
    }
}
