/*
 * Builds an NHibernate configuration for an existing SQLite file from the map classes in DataMap's
 * namespace, then builds a session factory and opens a session from it.
 */
using System.Data.SQLite;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using NHibernate;
using NHibernate.Cfg;

namespace Galroza.Data
{
    /// <summary>
    /// Opens the legacy SQLite database (db.s3db) through the <see cref="DataMap"/> maps, so that its data can be moved to Firebird.
    /// </summary>
    public class SqliteDatabaseConfigurationService
    {
        public Configuration BuildConfiguration(string path, bool readOnly)
        {
            // FailIfMissing makes a nonexistent path fail to open instead of creating an empty
            // database there.
            var connectionString = new SQLiteConnectionStringBuilder
            {
                DataSource = path,
                ReadOnly = readOnly,
                FailIfMissing = true
            }.ToString();

            return Fluently.Configure()
                           .Database(SQLiteConfiguration.Standard.ConnectionString(connectionString))
                           .Mappings(m =>
                           {
                               // Uses the Firebird service's type scan, but over the namespace of
                               // DataMap.UserMap, which is a separate set of maps.
                               foreach (var mapType in FirebirdDatabaseConfigurationService.TypesInNamespaceOf(typeof(DataMap.UserMap)))
                               {
                                   m.FluentMappings.Add(mapType);
                               }
                           })
                           .BuildConfiguration();
        }

        public (ISessionFactory, ISession) OpenSession(Configuration configuration)
        {
            // Returns both the factory and the session; the caller owns both and must dispose
            // them.
            var factory = configuration.BuildSessionFactory();
            return (factory, factory.OpenSession());
        }
    }
}
