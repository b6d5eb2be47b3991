/*
 * Builds a small SQLite database in the old program's layout inside the test database's Resources
 * folder and runs MigrateFromSqliteService on it. It then checks that the user, workout, note and
 * PIN rows arrive in the Firebird database, read through its DAOs. After the migration is waited
 * on, the legacy file must be gone and two backup copies must be left beside it.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Galroza.Config;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Model;
using Galroza.Services;
using Xunit;

namespace Galroza.Tests.Data
{
    public class SqliteImportTests : IDisposable
    {
        private readonly FirebirdDatabase _db = new FirebirdDatabase();

        public void Dispose() => _db.Dispose();

        /// <summary>
        /// Writes four tables with one row each, all tied to user 7. The workout row has no
        /// Protocol but a SelectedInroadPercentage of 40.
        /// </summary>
        private static void MakeLegacyDatabase(string path)
        {
            using (var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = path }.ToString()))
            {
                connection.Open();
                var command = connection.CreateCommand();
                // The old program's tables, created before their ids were AUTOINCREMENT.
                command.CommandText = @"
CREATE TABLE User (Id INTEGER PRIMARY KEY, ModifyDate DATETIME, CreateDate DATETIME, ClientId TEXT, FirstName TEXT, LastName TEXT, Gender TEXT, Waiver BOOL, Height INT, BirthDate DATETIME);
CREATE TABLE Workout (Id INTEGER PRIMARY KEY, Date DATETIME, MaxLoad DOUBLE, AvgLoad DOUBLE, Exercise INT, Session BIGINT, ElapsedSeconds DOUBLE, SerializedDetailedData BLOB, SelectedInroadPercentage INT, Notes TEXT, LastUpdate DATETIME, Protocol INT, Deleted BOOL, User INT);
CREATE TABLE WorkoutNote (Id INTEGER PRIMARY KEY, Date DATETIME, Notes TEXT, User INT);
CREATE TABLE PinAuth (Id INTEGER PRIMARY KEY, Pin TEXT, User INT);
INSERT INTO User VALUES (7, '2015-03-04 05:06:07', '2014-01-02 03:04:05', '0007', 'Legacy', 'Lifter', 'F', 1, 170, '1980-05-06 00:00:00');
INSERT INTO Workout VALUES (3, '2015-03-04 10:00:00', 120.5, 80.25, 4, 55, 95.5, NULL, 40, 'old notes', '2015-03-04 10:02:00', NULL, 0, 7);
INSERT INTO WorkoutNote VALUES (4, '2015-03-04 00:00:00', 'slept badly', 7);
INSERT INTO PinAuth VALUES (5, '9876', 7);";
                command.ExecuteNonQuery();
            }
        }

        [Fact]
        public void LegacySqliteDatabaseIsRepairedFixedImportedAndMovedAside()
        {
            var legacyPath = Path.Combine(_db.Folder, "Resources", "db.s3db");
            MakeLegacyDatabase(legacyPath);

            // On a Vertical machine the old exercise identifiers are fixed to the machine's own before the import.
            var migration = new MigrateFromSqliteService(_db.Wrapper, legacyPath, new MachineOptions { MachineType = MachineType.Vertical });
            migration.Execute().Wait();

            Assert.True(migration.Finished);
            // The original file is moved away, leaving one file with the _migrateBackup_ prefix
            // and one with the .backup_ prefix in the same folder.
            Assert.False(File.Exists(legacyPath));
            var leftFiles = Directory.GetFiles(Path.GetDirectoryName(legacyPath)).Select(Path.GetFileName).ToList();
            Assert.Contains(leftFiles, f => f.StartsWith("db.s3db_migrateBackup_"));
            Assert.Contains(leftFiles, f => f.StartsWith("db.s3db.backup_"));

            _db.Wrapper.RunInSession(f =>
            {
                var user = Assert.Single(f.Get<UserDao>().GetAll());
                Assert.Equal(("0007", "Legacy", "Lifter", "F", 170), (user.ClientId, user.FirstName, user.LastName, user.Gender, user.Height));
                Assert.Equal(new DateTime(2014, 1, 2, 3, 4, 5), user.CreateDate);

                var set = Assert.Single(f.Get<ExerciseSetDao>().GetAll());
                // User 7's workout belongs to the imported user under that user's new id. The null
                // Protocol with 40 becomes Inroad with parameter 40, AvgLoad 80.25 becomes
                // Intensity, and on this Vertical machine the exercise reads back as
                // VerticalPulldown.
                Assert.Equal((user.Id, ExerciseType.VerticalPulldown, ProtocolType.Inroad, 40, 80.25, 55L, "old notes"),
                    (set.User.Id, set.Exercise, set.Protocol, set.ProtocolParameter, set.Intensity, set.Session, set.Notes));

                Assert.Equal("slept badly", Assert.Single(f.Get<WorkoutNoteDao>().GetAll()).Notes);
                // The legacy PIN is checked through PinAuthDao against the imported user.
                Assert.True(f.Get<PinAuthDao>().VerifyPinCodeMatchesUser(user, "9876"));
            });
        }
    }
}
