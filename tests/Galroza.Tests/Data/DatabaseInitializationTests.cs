/*
 * Checks that GalrozaDatabaseInitializationModule registers one ISessionFactory that creates the
 * Firebird file under Paths.WritablePath with every schema version recorded. It also checks that
 * data written through that factory is still there when FirebirdDatabaseConfigurationService opens
 * the same file again. The test switches the process's current directory to a new temporary folder
 * and restores it at the end.
 */
using System;
using System.IO;
using System.Linq;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Data.Wpf;
using Galroza.Services.FilePaths;
using NHibernate;
using Unity;
using Xunit;

namespace Galroza.Tests.Data
{
    /// <summary>
    /// The current directory is process-wide, so xUnit keeps tests in the Paths collection from
    /// running in parallel with each other.
    /// </summary>
    [Collection("Paths")]
    public class DatabaseInitializationTests
    {
        [Fact]
        public void ModuleRegistersFirebirdFactoryThatCreatesTheSchemaAndKeepsDataOnReopen()
        {
            var workFolder = Path.Combine(Path.GetTempPath(), "galroza-init-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workFolder);
            var oldDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = workFolder;
            try
            {
                var container = new UnityContainer();
                new GalrozaDatabaseInitializationModule(container).Initialize();
                var factory = container.Resolve<ISessionFactory>();
                Assert.Same(factory, container.Resolve<ISessionFactory>());

                var databasePath = Path.Combine(Paths.WritablePath, "Resources", "db.fdb");
                Assert.True(File.Exists(databasePath));

                using (var session = factory.OpenSession())
                {
                    var versions = session.CreateSQLQuery("SELECT \"Version\" FROM \"VersionInfo\"").List().Cast<object>().Select(Convert.ToInt64).ToList();
                    // VersionInfo must hold exactly the versions 1 to SchemaVersion, each once,
                    // since the sorted rows are compared with that whole range.
                    Assert.Equal(Enumerable.Range(1, DatabaseConstants.SchemaVersion).Select(v => (long) v), versions.OrderBy(v => v));
                }

                var wrapper = new SessionWrapper(new Lazy<ISessionFactory>(() => factory), n => { });
                wrapper.RunInSession(f =>
                {
                    var dao = f.Get<UserDao>();
                    dao.RunInTransaction(() => dao.Save(new User { FirstName = "Ada", LastName = "Lovelace", ClientId = "1815" }));
                });
                factory.Dispose();

                // Reopening goes through the configuration service directly rather than the
                // module, and must find the user saved through the first factory after that
                // factory was disposed.
                var reopened = new FirebirdDatabaseConfigurationService()
                    .InitializeDatabase(Path.GetDirectoryName(databasePath), "db.fdb").GetAwaiter().GetResult();
                using (var session = reopened.OpenSession())
                {
                    Assert.Equal("Lovelace", new UserDao(session).GetUserByClientId("1815").LastName);
                }

                reopened.Dispose();
            }
            finally
            {
                Environment.CurrentDirectory = oldDirectory;
                // Releases pooled Firebird connections so none stays open on the database file
                // after the test.
                FirebirdSql.Data.FirebirdClient.FbConnection.ClearAllPools();
            }
        }
    }
}
