using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using FluentMigrator;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;
using FluentMigrator.Runner.Processors.Firebird;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using FluentNHibernate.Conventions.Helpers;
using Galroza.Data.Migrations;
using Galroza.Data.SaneDataMap;
using Microsoft.Extensions.DependencyInjection;
using NHibernate;

namespace Galroza.Data
{
    /// <summary>
    /// Creates or opens the embedded Firebird database, brings its schema up to <see cref="DatabaseConstants.SchemaVersion"/>
    /// and builds the session factory from the <see cref="SaneDataMap"/> maps.
    /// </summary>
    public class FirebirdDatabaseConfigurationService
    {
        /// <summary>
        /// The Firebird client library that hosts the embedded engine: the program's own fbclient.dll on Windows, the system's libfbclient elsewhere.
        /// </summary>
        public static string ClientLibrary { get; set; } =
            Environment.GetEnvironmentVariable("GALROZA_FBCLIENT") ?? (OperatingSystem.IsWindows() ? "fbclient.dll" : "libfbclient.so.2");

        public Task<ISessionFactory> InitializeDatabase(string directory, string fileName)
        {
            // The database is migrated before the session factory is built, so the mapped tables
            // exist when it is built.
            return Task.Run(() =>
            {
                Directory.CreateDirectory(directory);
                var databasePath = Path.Combine(directory, fileName);
                var connectionString = BuildConnectionString(databasePath);

                // Only a missing file triggers creation; an existing database is only migrated
                // forward.
                if (!File.Exists(databasePath))
                {
                    // Large pages, so that indexes on VARCHAR(255) columns fit their keys in UTF-8.
                    FbConnection.CreateDatabase(connectionString, pageSize: 16384);
                }

                MigrateUp(connectionString);
                return BuildSessionFactory(connectionString);
            });
        }

        public static string BuildConnectionString(string databasePath)
        {
            return new FbConnectionStringBuilder
            {
                Database = databasePath,
                ServerType = FbServerType.Embedded,
                UserID = "SYSDBA",
                ClientLibrary = ClientLibrary
            }.ToString();
        }

        private static void MigrateUp(string connectionString)
        {
            var firebirdOptions = FirebirdOptions.StandardBehaviour();
            // The migrations name tables in mixed case ("ExerciseSet") and their raw SQL quotes them.
            firebirdOptions.ForceQuote = true;
            // Long generated names are shortened to fit Firebird's identifier limit instead of
            // failing.
            firebirdOptions.TruncateLongNames = true;

            // The provider and scope live only for this migration and are disposed afterwards.
            using (var services = new ServiceCollection()
                                  .AddFluentMigratorCore()
                                  .ConfigureRunner(runner => runner.AddFirebird(firebirdOptions).WithGlobalConnectionString(connectionString))
                                  .AddSingleton<IMigrationSourceItem>(new MigrationsInNamespace())
                                  .BuildServiceProvider(false))
            using (var scope = services.CreateScope())
            {
                // Applies migrations only up to SchemaVersion; migrations numbered above it stay
                // unapplied.
                scope.ServiceProvider.GetRequiredService<IMigrationRunner>().MigrateUp(DatabaseConstants.SchemaVersion);
            }
        }

        private static ISessionFactory BuildSessionFactory(string connectionString)
        {
            return Fluently.Configure()
                           .Database(new FirebirdConfiguration().ConnectionString(connectionString))
                           .Mappings(m =>
                           {
                               // Every concrete top-level class in UserMap's namespace is added as
                               // a map.
                               foreach (var mapType in TypesInNamespaceOf(typeof(UserMap)))
                               {
                                   m.FluentMappings.Add(mapType);
                               }

                               // The migrations created the tables under quoted mixed-case names; columns and sequences are upper case.
                               m.FluentMappings.Conventions.Add(Table.Is(c => "`" + c.EntityType.Name + "`"));
                           })
                           .BuildSessionFactory();
        }

        /// <summary>
        /// The concrete classes declared in the namespace of <paramref name="typeInNamespace"/>, read from this assembly without
        /// loading types that can't be loaded where the desktop framework is absent.
        /// </summary>
        internal static IEnumerable<Type> TypesInNamespaceOf(Type typeInNamespace)
        {
            Type[] types;
            try
            {
                types = typeInNamespace.Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that failed to load are null in this array and are filtered out below.
                types = e.Types;
            }

            // The namespace check runs before IsClass and the others because it is the one that
            // catches load failures.
            return types.Where(t => t != null && IsInNamespace(t, typeInNamespace.Namespace) && t.IsClass && !t.IsAbstract && !t.IsNested);
        }

        private static bool IsInNamespace(Type type, string ns)
        {
            try
            {
                return type.Namespace == ns;
            }
            catch (Exception e) when (e is FileNotFoundException || e is TypeLoadException)
            {
                // A type nested in a class of an assembly that isn't there.
                return false;
            }
        }

        private class MigrationsInNamespace : IMigrationSourceItem
        {
            /// <summary>
            /// Migrations are found only among the classes in InitialSchema's namespace.
            /// </summary>
            public IEnumerable<Type> MigrationTypeCandidates =>
                TypesInNamespaceOf(typeof(InitialSchema)).Where(t => typeof(IMigration).IsAssignableFrom(t));
        }
    }
}
