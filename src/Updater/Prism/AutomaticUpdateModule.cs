/*
 * Prism module that builds one AutomaticUpdateService and registers it in Unity under the name
 * "appUpdater", along with a CombinedAutomaticUpdateTask wrapping it. When Capabilities.IsUwp
 * holds, the remote version comes over HTTP from the configured update channel. Otherwise, fixed
 * versions are used. Both paths use NoOpInstaller.
 */
using System;
using Galroza.Config;
using Galroza.Services.FilePaths;
using Prism.Modularity;
using Unity;
using Windows.Web.Http;
using Windows.Web.Http.Filters;

namespace Galroza.Updater.Prism
{
	public class AutomaticUpdateModule : IModule
	{
		private readonly IUnityContainer _container;

		public AutomaticUpdateModule(IUnityContainer container)
		{
			_container = container;
		}

		public void Initialize()
		{
			var updateService = Capabilities.IsUwp ? CreateAutomaticUpdateService(_container.Resolve<MachineOptions>()) : CreateNoOpUpdateService();
			_container.RegisterInstance("appUpdater", updateService);
			_container.RegisterInstance(new CombinedAutomaticUpdateTask(updateService));
		}

		private AutomaticUpdateService CreateNoOpUpdateService()
		{
			// Local 1.0 against remote 0.0 keeps the remote version below the installed one.
			var localVersionClient = new SpecifiedVersionClient(new Version(1, 0));
			var remoteVersionClient = new SpecifiedVersionClient(new Version(0, 0));
			var installer = new NoOpInstaller();

			return new AutomaticUpdateService(localVersionClient, remoteVersionClient, installer);
		}

		private static AutomaticUpdateService CreateAutomaticUpdateService(MachineOptions config)
		{
			var localVersionClient = new LocalPackageVersionClient();
			var remoteVersionClient = CreateAppInstallerRemoteUpdateClient(config.UpdateChannel);
			var installer = new NoOpInstaller();

			return new AutomaticUpdateService(localVersionClient, remoteVersionClient, installer);
		}

		private static IUpdateClient CreateAppInstallerRemoteUpdateClient(string channel)
		{
			// Reading only the most recent copy and writing nothing to the cache keeps version
			// checks from seeing a stale cached response.
			var filter = new HttpBaseProtocolFilter();
			filter.CacheControl.ReadBehavior = HttpCacheReadBehavior.MostRecent;
			filter.CacheControl.WriteBehavior = HttpCacheWriteBehavior.NoCache;

			return new AppInstallerRemoteVersionClient(new HttpClient(filter), channel);
		}


	}
}
