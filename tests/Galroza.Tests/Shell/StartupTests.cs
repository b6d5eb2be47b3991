/*
 * Checks the program's start-up wiring without opening a window. A Bootstrapper subclass fills the
 * module catalog, builds and configures the Unity container, then initializes the modules listed
 * before StartupConfigurationModule. The first test asserts that several services resolve to one
 * instance each and that the catalog keeps the required order. The second test installs a
 * SynchronizationContext that runs posted callbacks inline and records their exceptions, then
 * checks that a scheduler job ending in OperationCanceledException records nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Controls.HardwareStatus.Prism;
using Galroza.Prism;
using Galroza.Services;
using Galroza.Services.Licensing;
using Galroza.Services.Session;
using Galroza.WorkScheduler;
using NHibernate;
using Prism.Events;
using Unity;
using Xunit;

namespace Galroza.Tests.Shell
{
    public class StartupTests
    {
        /// <summary>
        ///     The program's Bootstrapper up to its shell: the modules of a normal start and the container, then the
        ///     modules that come before the machine's configuration (the ones that need no window and no device).
        /// </summary>
        private class WindowlessBootstrapper : Bootstrapper
        {
            public IUnityContainer Configure()
            {
                // The catalog has to exist before modules are added to it, and the container is
                // built only after the catalog is complete.
                ModuleCatalog = CreateModuleCatalog();
                foreach (var module in ModuleOrder)
                {
                    ModuleCatalog.AddModule(module);
                }
                Container = CreateContainer();
                ConfigureContainer();
                // TakeWhile stops at the first StartupConfigurationModule, so neither that module
                // nor anything after it is initialized. For the order [A, B,
                // StartupConfigurationModule, C], only A and B are initialized; if the type is
                // absent, every module is.
                foreach (var module in Modules.TakeWhile(m => m != typeof(StartupConfigurationModule)))
                {
                    ((global::Prism.Modularity.IModule)Container.Resolve(module)).Initialize();
                }
                return Container;
            }

            /// <summary>
            /// Exposes the catalog in its registered order, which the first test reads by index.
            /// </summary>
            public IEnumerable<Type> Modules => ModuleCatalog.Modules;
        }

        [Fact]
        public void TheServicesResolvedInSeveralPlacesAreOneInstanceEach()
        {
            var bootstrapper = new WindowlessBootstrapper();
            var container = bootstrapper.Configure();

            // Assert.Same passes only when both resolves return the very same object, meaning the
            // container holds one instance for that type.
            Assert.Same(container.Resolve<IEventAggregator>(), container.Resolve<IEventAggregator>());
            Assert.Same(container.Resolve<SessionManager>(), container.Resolve<SessionManager>());
            Assert.Same(container.Resolve<ExitWrapper>(), container.Resolve<ExitWrapper>());
            Assert.Same(container.Resolve<WindowOrchestrationService>(), container.Resolve<WindowOrchestrationService>());
            Assert.Same(container.Resolve<AppLifetimeWorkScheduler>(), container.Resolve<AppLifetimeWorkScheduler>());
            Assert.Same(container.Resolve<LicenseStatus>(), container.Resolve<LicenseStatus>());
            // The Lazy wrapper itself is compared and its Value is never read here, so no session
            // factory is built by this check.
            Assert.Same(container.Resolve<Lazy<ISessionFactory>>(), container.Resolve<Lazy<ISessionFactory>>());

            // The machine's configuration comes before the modules that use it; the hardware starts last.
            var modules = bootstrapper.Modules.ToList();
            Assert.True(modules.IndexOf(typeof(StartupConfigurationModule)) < modules.IndexOf(typeof(InitializeExceptionListenersModule)));
            Assert.True(modules.IndexOf(typeof(StartupConfigurationModule)) < modules.IndexOf(typeof(StartupModule)));
            // Last throws on an empty catalog, so an empty catalog fails the test here as well.
            Assert.Equal(typeof(HardwareStatusModule), modules.Last());
        }

        /// <summary>
        ///     Runs what is posted to it at once and keeps what it throws: where an async void method's exception goes.
        /// </summary>
        private sealed class CatchingContext : SynchronizationContext
        {
            public List<Exception> Caught { get; } = new List<Exception>();

            /// <summary>
            /// The callback runs synchronously on the posting thread, so anything posted during
            /// RunJob is already in Caught when the assertion runs. Send is not overridden.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state)
            {
                try
                {
                    callback(state);
                }
                catch (Exception e)
                {
                    Caught.Add(e);
                }
            }
        }

        [Fact]
        public void AJobStoppedByAnOperationCanceledExceptionEndsQuietly()
        {
            var context = new CatchingContext();
            // The previous context is saved so the finally block can put it back, and later code
            // on this thread no longer runs under CatchingContext.
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                // The job's delegate returns a task that has already faulted with
                // OperationCanceledException, so the scheduler meets the cancellation on its first
                // run.
                new AppLifetimeWorkScheduler().RunJob(new TaskLoopRunningJob(
                    _ => Task.FromException(new OperationCanceledException()), TimeSpan.FromSeconds(1)));
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }

            // An empty list means no exception from the job reached the context.
            Assert.Empty(context.Caught);
        }
    }
}
