/*
 * Prism module whose Initialize registers SpoolingErrorMailer in Unity for both IErrorMailer and
 * ISpoolingMailer. These are two separate RegisterType calls with no lifetime given.
 */
using Unity;
using Prism.Modularity;

namespace Galroza.Services.ErrorReporting.Prism
{
    public class ErrorReportingModule : IModule
    {
        private readonly IUnityContainer _container;

        public ErrorReportingModule(IUnityContainer container)
        {
            _container = container;
        }

        public void Initialize()
        {
            _container.RegisterType<IErrorMailer, SpoolingErrorMailer>();
            _container.RegisterType<ISpoolingMailer, SpoolingErrorMailer>();
        }
    }
}
