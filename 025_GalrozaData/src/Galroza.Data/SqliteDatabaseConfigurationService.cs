using System.Data.Common;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using Microsoft.Data.Sqlite;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Driver;

namespace Galroza.Data
{
    /// <summary>
    /// Opens the legacy SQLite database (db.s3db) through the <see cref="DataMap"/> maps, so that its data can be moved to Firebird.
    /// </summary>
    public class SqliteDatabaseConfigurationService
    {
        public Configuration BuildConfiguration(string path, bool readOnly)
        {
            var connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite,
                // Pooled connections would keep the file open after the migration closes the factory and renames the file.
                Pooling = false
            }.ToString();

            return Fluently.Configure()
                           .Database(SQLiteConfiguration.Standard.ConnectionString(connectionString).Driver<MicrosoftDataSqliteDriver>())
                           .Mappings(m =>
                           {
                               foreach (var mapType in FirebirdDatabaseConfigurationService.TypesInNamespaceOf(typeof(DataMap.UserMap)))
                               {
                                   m.FluentMappings.Add(mapType);
                               }
                           })
                           .BuildConfiguration();
        }

        public (ISessionFactory, ISession) OpenSession(Configuration configuration)
        {
            var factory = configuration.BuildSessionFactory();
            return (factory, factory.OpenSession());
        }
    }

    /// <summary>
    /// NHibernate driver for Microsoft.Data.Sqlite, whose native SQLite builds cover x86-64 and Arm64.
    /// </summary>
    public class MicrosoftDataSqliteDriver : DriverBase
    {
        public override DbConnection CreateConnection() => new SqliteConnection();

        public override DbCommand CreateCommand() => new SqliteCommand();

        public override bool UseNamedPrefixInSql => true;

        public override bool UseNamedPrefixInParameter => true;

        public override string NamedPrefix => "@";

        public override bool SupportsMultipleOpenReaders => false;

        public override bool SupportsMultipleQueries => true;

        public override bool SupportsNullEnlistment => false;

        public override bool HasDelayedDistributedTransactionCompletion => true;
    }
}
