/*
 * Prism module whose Initialize resolves one DataFixer from the Unity container and registers that
 * instance, so later resolutions share it.
 */
using Galroza.Data.Dao;
using Galroza.Services.DataFixes.Fixer;
using Unity;

namespace Galroza.Services.DataFixes.Prism
{
	public class DataFixesModule : global::Prism.Modularity.IModule
	{
		private readonly IUnityContainer _container;

		public DataFixesModule(IUnityContainer container)
		{
			_container = container;
		}

		public void Initialize()
		{
			_container.RegisterInstance(_container.Resolve<DataFixer>());
		}
	}
}
