/*
 * Round-trips user details through a CSV file. ExportUserData writes every user with
 * UserDataExportRecordMap. ImportUserData reads an edited copy back with the same map, finds each
 * user by database Id and checks the client number. It then updates first name, last name and
 * gender within a single transaction. Problem rows are reported one by one in message boxes,
 * followed by a summary of counts.
 */
using System;
using System.IO;
using System.Windows;
using Galroza.Data;
using Galroza.Data.Dao;
using CsvHelper;

namespace Galroza.Services.DataExport
{
    public class UserDataImportExportService
    {
        private readonly SessionWrapper _sessionWrapper;

        public UserDataImportExportService(SessionWrapper sessionWrapper)
        {
            _sessionWrapper = sessionWrapper;
        }

        /// <summary>
        /// The header and all rows are written inside the session callback, and the file is closed
        /// only after the callback finishes. Errors are shown in a message box.
        /// </summary>
        public async void ExportUserData(string filePath)
        {
            StreamWriter fileWriter = null;
            try
            {
                fileWriter = new StreamWriter(filePath);
                var csvWriter = new CsvWriter(fileWriter);
                csvWriter.Configuration.QuoteAllFields = true;
                csvWriter.Configuration.RegisterClassMap<UserDataExportRecordMap>();

                string message = await _sessionWrapper.RunInSessionAsync(factory =>
                {
                    var userDao = factory.Get<UserDao>();
                    var exerciseSetDao = factory.Get<ExerciseSetDao>();

                    var users = userDao.GetAll();

                    csvWriter.WriteHeader<UserDataExportRecord>();
                    csvWriter.NextRecord();
                    foreach (var user in users)
                    {
                        var latestExerciseTime =
                            exerciseSetDao.GetLatestExerciseTime(user);
                        // A zero-tick time is treated as having no workouts and written as
                        // "Never".
                        string lastWorkout = latestExerciseTime.Ticks == 0 ? "Never" : latestExerciseTime.ToShortDateString();

                        var record = new UserDataExportRecord
                        {
                            Id = user.Id,
                            ClientNumber = user.ClientId,
                            FirstName = user.FirstName,
                            LastName = user.LastName,
                            Gender = user.Gender,
                            BirthDate = user.BirthDate == DateTime.MinValue ? "" : user.BirthDate.ToShortDateString(),
                            LastWorkout = lastWorkout
                        };
                        csvWriter.WriteRecord(record);
                        csvWriter.NextRecord();
                    }

                    // The callback must return a task, so the finished summary is wrapped with
                    // Task.FromResult.
                    return System.Threading.Tasks.Task.FromResult($"Exported {users.Count} users to {filePath}");
                });

                fileWriter.Close();
                MessageBox.Show(message);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"There was a problem when trying to export the data: {ex.Message}");
            }
            finally
            {
                fileWriter?.Close();
            }
        }

        /// <summary>
        /// The whole file is applied in one transaction through userDao.RunInTransaction, and the
        /// summary string it returns is shown to the user.
        /// </summary>
        public void ImportUserData(string filePath)
        {
            var fileReader = new StreamReader(filePath);
            var csvReader = new CsvReader(fileReader);
            csvReader.Configuration.RegisterClassMap<UserDataExportRecordMap>();
            csvReader.Configuration.HasHeaderRecord = true;
            int numImported = 0;
            int numSkipped = 0;
            int numNotChanged = 0;
            int numPartialData = 0;
            int numWrongGender = 0;

            try
            {
                MessageBox.Show(_sessionWrapper.RunInSession(factory =>
                {
                    var userDao = factory.Get<UserDao>();
                    return userDao.RunInTransaction(() =>
                    {
                        // Reads the first row and registers it as the header, so the loop starts
                        // at the first data row.
                        csvReader.Read();
                        csvReader.ReadHeader();
                        while (csvReader.Read())
                        {
                            var userRecord = csvReader.GetRecord<UserDataExportRecord>();
                            var user = userDao.GetById(userRecord.Id);
                            // Users without a stored client number are passed over without being
                            // counted in any total.
                            if (!string.IsNullOrEmpty(user.ClientId))
                            {
                                if (!ClientIdsMatch(userRecord.ClientNumber, user.ClientId))
                                {
                                    MessageBox.Show($"The record for Client Number: {userRecord.ClientNumber} will be skipped because it doesn't match up with the database.  Perhaps you imported the wrong file?");
                                    numSkipped++;
                                    continue;
                                }

                                // A row is applied only when first name, last name and gender are
                                // all filled in.
                                if (!string.IsNullOrEmpty(userRecord.FirstName) 
                                    && !string.IsNullOrEmpty(userRecord.LastName) 
                                    && !string.IsNullOrEmpty(userRecord.Gender))
                                {
                                    // The gender check below runs only when something changed, so
                                    // an unchanged row is counted as not changed, whatever its
                                    // gender.
                                    if (userRecord.FirstName != user.FirstName
                                        || userRecord.LastName != user.LastName
                                        || userRecord.Gender != user.Gender)
                                    {
                                        // Only uppercase "M" or "F" are accepted; "m" is rejected.
                                        if(userRecord.Gender != "M" && userRecord.Gender != "F")
                                        {
                                            MessageBox.Show($"For User: {userRecord.FirstName} {userRecord.LastName}, you specified the wrong gender: '{userRecord.Gender}'.  It needs to be just M or F.");
                                            numWrongGender++;
                                            continue;
                                        }

                                        user.FirstName = userRecord.FirstName;
                                        user.LastName = userRecord.LastName;
                                        user.Gender = userRecord.Gender;
                                        numImported++;
                                        userDao.SaveOrUpdate(user);

                                    }
                                    else
                                    {
                                        numNotChanged++;
                                    }
                                }
                                else if (!string.IsNullOrEmpty(userRecord.FirstName)
                                        || !string.IsNullOrEmpty(userRecord.LastName)
                                        || !string.IsNullOrEmpty(userRecord.Gender))
                                {
                                    MessageBox.Show($"Client Number: {userRecord.ClientNumber} has some, but not all the necessary data.  You need to fill in First name, last name, and gender in order for the import to work.");
                                    numPartialData++;
                                }
                            }
                        }


                        // Closed before the summary is returned.
                        fileReader.Close();
                        return $"Imported data from {numImported} records.\n" +
                            $"Skipped {numSkipped} because of ID and client numbers not matching up.\n" +
                            $"Skipped {numNotChanged} records because there were no changes\n" +
                            $"Skipped {numPartialData} records because they only have partial data.\n" +
                            $"Skipped {numWrongGender} records because they had invalid gender information.";
                    });
                }));
            }
            catch(Exception ex)
            {
                MessageBox.Show($"There was a problem when trying to import the data: {ex.Message}");
            }
        }

        /// <summary>
        /// Spreadsheets can drop leading zeros from client numbers, so a shorter imported value is
        /// left-padded with zeros before comparing. For example, "42" becomes "0042" and matches a
        /// stored "0042". A longer imported value never matches.
        /// </summary>
        private static bool ClientIdsMatch(string importClientId, string dbClientId)
        {
            if (importClientId.Length > dbClientId.Length)
                return false;

            if(importClientId.Length == dbClientId.Length)
            {
                return importClientId == dbClientId;
            }

            return new string('0', dbClientId.Length - importClientId.Length) + importClientId == dbClientId;
        }
    }
}
