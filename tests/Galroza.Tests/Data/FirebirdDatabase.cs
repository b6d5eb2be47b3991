using System;
using System.IO;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using NHibernate;

namespace Galroza.Tests.Data
{
    /// <summary>
    /// A fresh embedded Firebird database in a temporary folder, opened the way the program opens its own.
    /// </summary>
    public sealed class FirebirdDatabase : IDisposable
    {
        /// <summary>
        /// Each instance gets a folder with a new GUID in its name, so parallel tests never share a
        /// database file.
        /// </summary>
        public FirebirdDatabase()
        {
            Folder = Path.Combine(Path.GetTempPath(), "galroza-data-" + Guid.NewGuid().ToString("N"));
            var factory = new FirebirdDatabaseConfigurationService()
                .InitializeDatabase(Path.Combine(Folder, "Resources"), "db.fdb")
                .GetAwaiter().GetResult();
            SessionFactory = factory;
            // The wrapper reuses the factory built above, and every exception the session notifier
            // reports is counted in Exceptions.
            Wrapper = new SessionWrapper(new Lazy<ISessionFactory>(() => factory), notifier => notifier.OnException += (s, e) => Exceptions++);
        }

        public string Folder { get; }

        public ISessionFactory SessionFactory { get; }

        public SessionWrapper Wrapper { get; }

        public int Exceptions { get; private set; }

        public User SaveUser(User user)
        {
            return Wrapper.RunInSession(f =>
            {
                var dao = f.Get<UserDao>();
                return dao.RunInTransaction(() => dao.Save(user));
            });
        }

        public void Dispose()
        {
            SessionFactory.Dispose();
            // Pooled connections would otherwise keep the database file open after the factory is
            // disposed.
            FirebirdSql.Data.FirebirdClient.FbConnection.ClearAllPools();
            // Deleted when the run ends: the engine knows a database by its file's inode, and a new database
            // created on a freed inode while another test still works would be taken for the old one.
            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
            {
                try
                {
                    // A file still held open only leaves the folder behind; the IOException is
                    // swallowed so process exit is not disturbed.
                    Directory.Delete(Folder, true);
                }
                catch (IOException)
                {
                }
            };
        }
    }
}
