/*
 * Prism module that makes the NHibernate session factory available through Unity and delays
 * Firebird database setup until something first resolves it. Both registrations use a
 * container-controlled lifetime, so the Lazy wrapper and the factory are each created once per
 * container. Resolving ISessionFactory reads the Lazy's Value, and that runs the setup.
 */
using System;

using Galroza.Data.Domain;
using Galroza.Services.FilePaths;

using Unity;
using Unity.Injection;
using Unity.Lifetime;

using NHibernate;

using Prism.Modularity;

namespace Galroza.Data.Wpf
{
    public class GalrozaDatabaseInitializationModule : IModule
    {
        private readonly IUnityContainer _container;
        public GalrozaDatabaseInitializationModule(IUnityContainer container)
        {
            _container = container;
        }
        public void Initialize()
        {
            // A Lazy built with this constructor caches any exception its delegate throws. A
            // failed or timed-out setup then fails every later resolve as well.
            _container.RegisterType<Lazy<ISessionFactory>>(new ContainerControlledLifetimeManager(), new InjectionFactory(container =>
            {
                return new Lazy<ISessionFactory>(() =>
                {
                    Console.WriteLine("------------------------------------------------------------------------------");
                    Console.WriteLine("INITIALIZING DATABASE!!1");
                    Console.WriteLine("------------------------------------------------------------------------------");

                    var getFactoryTask = new FirebirdDatabaseConfigurationService()
                        .InitializeDatabase(System.IO.Path.Combine(Paths.WritablePath, "Resources"), "db.fdb");

                    // Blocks the resolving thread for up to 20 seconds. If the task faults, Wait
                    // throws instead of returning false.
                    if (!getFactoryTask.Wait(TimeSpan.FromSeconds(20)))
                    {
                        throw new Exception("Waited 20 seconds to get database up and going and it failed!");
                    }

                    return getFactoryTask.Result;
                });
            }));

            _container.RegisterType<ISessionFactory>(new ContainerControlledLifetimeManager(), new InjectionFactory(container => container.Resolve<Lazy<ISessionFactory>>().Value));
        }
    }
}
