/*
 * Runs a one-time migration from an old SQLite database into the new database and reports each
 * step in an observable task list. Execute awaits each step on a worker thread in order. It opens
 * the old database, then rebuilds any old table that lacks AUTOINCREMENT. It then repairs the old
 * data with DataFixerService through a wrapper over the old factory and copies everything with
 * ImportSqliteDataService. Last, it closes the old database and renames its file so the migration
 * does not run again. ConfigureOldDatabase sets the old factory, session and configuration that
 * every later step uses, so it must run first, and Finished becomes true only when every step
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Data;
using Galroza.Data.Domain;
using Galroza.Data.Extensions;
using Galroza.Util;
using Galroza.Util.NotifyException;
using Galroza.Util.Wpf;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Tool.hbm2ddl;

namespace Galroza.Services
{
    public class MigrateFromSqliteService : BindableBase, ITaskListRunner
    {
        private AsyncObservableCollection<TaskDescription> _tasks;

        public bool Finished
        {
            get => _finished;
            private set
            {
                _finished = value;
                NotifyPropertyChanged(nameof(Finished));
            }
        }

        public AsyncObservableCollection<TaskDescription> Tasks
        {
            get => _tasks;
            private set
            {
                _tasks = value;
                NotifyPropertyChanged(nameof(Tasks));
            }
        }

        private readonly SessionWrapper _newDatabaseSessionWrapper;
        private readonly string _oldDatabasePath;
        private readonly MachineOptions _options;

        private ISession _oldDatabaseSession;
        private Configuration _oldDatabaseConfig;
        private bool _finished;

        public MigrateFromSqliteService(SessionWrapper newDatabaseSessionWrapper, string oldDatabasePath, MachineOptions options)
        {
            Finished = false;
            _newDatabaseSessionWrapper = newDatabaseSessionWrapper;
            _oldDatabasePath = oldDatabasePath;
            _options = options;
            Tasks = new AsyncObservableCollection<TaskDescription>();
        }

        public async Task Execute()
        {
            var openingTask = TaskDescription.CreateInProgressTask("Opening old database...");
            Tasks.Add(openingTask);

            try
            {
                await Task.Run(() => ConfigureOldDatabase());
                openingTask.MarkDone("Done");

                // Rebuilding tables needs the configuration and session set just above, so it runs
                // after the opening step and within the same try block.
                await Task.Run(() => FixNonAutoIncrementTables());

            }
            catch (Exception)
            {
                openingTask.MarkFailed("Failed");
                throw;
            }

            var dataFixTask = TaskDescription.CreateInProgressTask("Fixing old data...");
            Tasks.Add(dataFixTask);
            try
            {
                // The wrapper gets a lazy value over the old factory and an empty callback. Tasks
                // is passed in so the fixer's own entries appear in this same list.
                var dataFixer = new DataFixerService(new SessionWrapper(new Lazy<ISessionFactory>(() => _oldDatabaseFactory), ine => { }), Tasks, _options);
                await Task.Run(() => dataFixer.FixData());
                dataFixTask.MarkDone("Done");
            }
            catch
            {
                dataFixTask.MarkFailed("Failed");
                throw;
            }

            // The importer reads through the old session opened above and writes through the new
            // database's wrapper.
            var sqliteImporter = new ImportSqliteDataService(_oldDatabaseSession, _newDatabaseSessionWrapper, Tasks);
            await Task.Run(() => sqliteImporter.ImportData());

            // Reached only after the import succeeds, since any earlier exception leaves Execute
            // first.
            await Task.Run(() => MoveOldDatabase());

            Finished = true;
        }

        private void MoveOldDatabase()
        {
            var migrateTask = TaskDescription.CreateInProgressTask("Renaming old database so this doesn't run again...");
            // Both are closed before the file is renamed, and no later step uses them.
            _oldDatabaseSession.Close();
            _oldDatabaseFactory.Close();
            try
            {
                // The suffix uses a 12-hour time with an AM/PM marker, unlike the 24-hour stamp on
                // the backup copy.
                File.Move(_oldDatabasePath, $"{_oldDatabasePath}_migrateBackup_{DateTime.Now:yyyy_MM_dd_hh_mm_ss_tt}");
                migrateTask.MarkDone("Done");
            }
            catch
            {
                migrateTask.MarkFailed("Failed");
                throw;
            }
        }

        private void ConfigureOldDatabase()
        {
            var oldDatabaseConfigurationService = new SqliteDatabaseConfigurationService();
            // Opened writable because later steps rename tables and update rows in this file.
            _oldDatabaseConfig = oldDatabaseConfigurationService.BuildConfiguration(_oldDatabasePath, readOnly: false);
            var (oldFactory, oldSession) = oldDatabaseConfigurationService.OpenSession(_oldDatabaseConfig);
            _oldDatabaseFactory = oldFactory;
            _oldDatabaseSession = oldSession;
        }

        private ISessionFactory _oldDatabaseFactory;

        /// <summary>
        /// Rebuilds old tables created without AUTOINCREMENT in four steps: back up the file,
        /// rename each affected table to its name plus "Backup", let NHibernate's SchemaUpdate
        /// recreate the tables from the mappings, then copy the rows back from the backups. Each
        /// table name maps to the entity class whose mapped columns are copied.
        /// </summary>
        private void FixNonAutoIncrementTables()
        {
            var fixTableTask = TaskDescription.CreateInProgressTask("Checking for old table style...");
            Tasks.Add(fixTableTask);
            var tableNameToClass = new Dictionary<string, Type>
            {
                {"User", typeof(User)},
                {"Workout", typeof(ExerciseSet)},
                {"WorkoutNote", typeof(WorkoutNote)},
                {"PinAuth", typeof(PinAuth)}
            };
            var tablesToFix = new List<string>();
            foreach (var keyValuePair in tableNameToClass)
            {
                // sqlite_master holds the CREATE statement of each table; when no row comes back
                // the step fails and throws.
                var queryResult =
                    _oldDatabaseSession.CreateSQLQuery("select sql from sqlite_master where tbl_name=:table")
                        .SetParameter("table", keyValuePair.Key).List();
                if (queryResult.Count <= 0)
                {
                    fixTableTask.MarkFailed("Failed");
                    throw new Exception("HUH?!  Couldn't find table SQL for table: " + keyValuePair);
                }

                var creationString = (string) queryResult[0];
                // Upper-casing makes the check case-insensitive, so "autoincrement" also counts.
                if (!creationString.ToUpper().Contains("AUTOINCREMENT"))
                {
                    tablesToFix.Add(keyValuePair.Key);
                }
            }

            // A database with no table to fix stops here, with no backup and no changes.
            if (tablesToFix.Count == 0)
            {
                fixTableTask.MarkDone("Good to go");
                return;
            }

            fixTableTask.MarkInProgress("Fixing");

            var backupTask = TaskDescription.CreateInProgressTask("Backing up old database...");
            Tasks.Add(backupTask);
            var timer = new Stopwatch();
            timer.Start();
            try
            {
                // A full copy of the file, made before any schema change and named with a 24-hour
                // timestamp.
                File.Copy(_oldDatabasePath, _oldDatabasePath + ".backup_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            }
            catch
            {
                backupTask.MarkFailed("Failed");
                throw;
            }

            timer.Stop();
            backupTask.MarkDone("Done");

            var renameTask = TaskDescription.CreateInProgressTask("Renaming tables...");
            Tasks.Add(renameTask);
            timer.Start();

            try
            {
                // Builds one batch. For User and Workout it reads "BEGIN TRANSACTION; ALTER TABLE
                // User RENAME TO UserBackup; ALTER TABLE Workout RENAME TO WorkoutBackup;
                // COMMIT;".
                var commandText = tablesToFix.Aggregate("BEGIN TRANSACTION; ", (current, table) => string.Format("{0}ALTER TABLE {1} RENAME TO {1}Backup; ", current, table));
                commandText += "COMMIT;";
                _oldDatabaseSession.CreateSQLQuery(commandText)
                    .ExecuteUpdate();
            }
            catch
            {
                renameTask.MarkFailed("Failed");
                throw;
            }

            timer.Stop();
            renameTask.MarkDone("Done");

            var createTask = TaskDescription.CreateInProgressTask("Re-creating tables with new schema...");
            timer.Start();
            try
            {
                // With the old tables renamed away, SchemaUpdate creates the mapped tables that
                // are now missing. The two true arguments print the script and also apply it to
                // the database.
                var schemaUpdate = new SchemaUpdate(_oldDatabaseConfig);
                schemaUpdate.Execute(true, true);
            }
            catch
            {
                createTask.MarkFailed("Failed");
                throw;
            }

            timer.Stop();
            createTask.MarkDone("Done");

            var copyTask = TaskDescription.CreateInProgressTask("Copying data to fixed tables...");

            timer.Start();
            try
            {
                // Foreign keys are turned off during the copy so rows can be inserted in any table
                // order. The column lists come from the NHibernate mappings, so only mapped
                // columns are copied and each row keeps its id.
                var commandText = "PRAGMA foreign_keys = OFF; BEGIN TRANSACTION; ";
                foreach (var table in tablesToFix)
                {
                    var columnNames = _oldDatabaseSession.SessionFactory.GetColumnNames(tableNameToClass[table]).ToArray();
                    var columnString = string.Join(", ", columnNames);
                    commandText += "INSERT INTO " + table + "(" + columnString + ") SELECT " + columnString + " FROM " +
                                   table + "Backup; ";
                }

                commandText += "COMMIT; PRAGMA foreign_keys = ON;";
                _oldDatabaseSession.CreateSQLQuery(commandText).ExecuteUpdate();
            }
            catch
            {
                copyTask.MarkFailed("Failed");
                throw;
            }

            timer.Stop();
            copyTask.MarkDone("Done");

            fixTableTask.MarkDone("Fixed");
        }
    }
}
