/*
 * Writes exercise history to a CSV file, one row per stored exercise set, for either a
 * caller-supplied list of users or every user in the database. Both public entry points open a
 * stateless session, sort users by last then first name and hand off to InternalExportUsers. That
 * method writes the header once and then, for each user, calls WriteUserData. WriteUserData pulls
 * sets lazily from GetAllSetsForUser, so the session must stay open until the whole file is
 * written. Progress is reported after each exercise type of each user, and the outcome or error is
 * shown in a message box.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System;
using System.Windows;
using Galroza.Data;
using Galroza.Services.ForceCell.Model;
using Galroza.Data.Domain;
using Galroza.Data.Extensions;
using CsvHelper;
using NHibernate;
using NHibernate.Linq;

namespace Galroza.Services.DataExport
{
    public class DataExportService
    {
        private readonly SessionWrapper _wrapper;

        public DataExportService(SessionWrapper wrapper)
        {
            _wrapper = wrapper;
        }

        /// <summary>
        /// The supplied users are sorted in memory. The set queries run inside InternalExportUsers,
        /// so they need the using block to keep the session open.
        /// </summary>
        public void ExportUsers(IEnumerable<User> users, string fileName, IProgress<(char, int, int, int)> progress)
        {
            using (IStatelessSession session = _wrapper.OpenStatelessSession())
            {
                IOrderedEnumerable<User> sortedUsers = users.OrderBy(u => u.LastName).ThenBy(u => u.FirstName);
                InternalExportUsers(session, sortedUsers, fileName, progress);
            }
        }

        /// <summary>
        /// Counts users and rows as it goes and shows a summary. Any exception is caught here and
        /// reported in a message box rather than passed to the caller.
        /// </summary>
        private void InternalExportUsers(IStatelessSession session, IEnumerable<User> users, string fileName, IProgress<(char, int, int, int)> progress)
        {
            StreamWriter streamWriter = null;
            try
            {
                streamWriter = new StreamWriter(fileName);
                var writer = new CsvWriter(streamWriter);
                writer.Configuration.RegisterClassMap<ExerciseSetRecordMap>();
                writer.Configuration.QuoteAllFields = true;
                // The header columns come from ExerciseSetRecordMap, registered on the line above,
                // so the map must be registered first.
                writer.WriteHeader<ExerciseSetRecord>();
                // Ends the header row; without it the first data record would be appended to the
                // header line.
                writer.NextRecord();

                int numUsers = 0;
                int numExercisesTotal = 0;
                foreach (var user in users)
                {
                    // Users with no first name are labelled by client number instead, for example
                    // "Client Number: 42".
                    var clientName = string.IsNullOrEmpty(user.FirstName) ? $"Client Number: {user.ClientId}" : user.Name;

                    // Incremented before the write so the progress value is 1-based: the first
                    // user reports 1.
                    numUsers++;

                    numExercisesTotal += WriteUserData(session, user, clientName, writer, numUsers, progress);
                    // Flushing after each user means rows for users already finished are on disk
                    // if a later user fails.
                    streamWriter.Flush();
                }
                streamWriter.Close();

                MessageBox.Show($"Wrote: {numUsers} users with a total of {numExercisesTotal} exercises!\r\n\r\nWritten to: {fileName}");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"There was a problem when trying to export the data: {ex.Message}");
            }
            finally
            {
                // Closes the file when an exception skips the close inside the try block.
                streamWriter?.Close();
            }
        }

        public void ExportAll(string fileName, IProgress<(char, int, int, int)> progress)
        {
            using (var session = _wrapper.OpenStatelessSession())
            {
                // Here the sort is part of the database query, not done in memory.
                IOrderedQueryable<User> sortedUsers = session.Query<User>().OrderBy(u => u.LastName).ThenBy(u => u.FirstName);
                InternalExportUsers(session, sortedUsers, fileName, progress);
            }
        }

        // Returns the number of rows written for the user
        private int WriteUserData(IStatelessSession session, User user, string clientName, IWriter csvWriter, int currentUser, IProgress<(char, int, int, int)> progress)
        {
            // Counts the rows written; the caller adds this to its exercise total.
            var c = 0;

            foreach (var set in GetAllSetsForUser(user, session, currentUser, progress))
            {
                // Users not synced to the cloud get "Local Only: " plus their local Id as the
                // client ID. Null notes become an empty string.
                var record = new ExerciseSetRecord
                {
                    ClientName = clientName,
                    UniqueClientId = user.CloudId ?? $"Local Only: {user.Id}",
                    Date = set.ExerciseDate,
                    ElapsedTime = set.ElapsedTime,
                    ExerciseName = set.FullExerciseName,
                    Max = set.MaxLoad,
                    Intensity = set.Intensity,
                    Output = set.Output,
                    ProtocolName = set.ProtocolLine,
                    Notes = set.Notes ?? ""
                };

                UpdateRecordBasedOnMovementMode(record, set);


                // Only the column for the set's protocol is filled; the others stay null and are
                // written as empty cells.
                switch (set.Protocol)
                {
                    case ProtocolType.Inroad:
                        record.InroadPercentage = set.ProtocolParameter;
                        // Inroad sets are always reported as finished.
                        record.Finished = "Yes";
                        break;

                    case ProtocolType.Countdown:
                        record.CountdownTimer = set.CountdownTime;
                        record.Finished = set.CountdownFinished;
                        break;

                    case ProtocolType.TimeTrial:
                        record.OutputLimit = set.ProtocolParameter;
                        record.Finished = set.TimeTrialFinished;
                        break;

                    case ProtocolType.Reps:
                        record.NumReps = set.ProtocolParameter;

                        var eventStreamData = set.ReadEventStreamData();
                        // Reps sets count as finished only when the event stream holds a Timeout
                        // event. A null stream makes the comparison false, so it gives "No".
                        record.Finished = eventStreamData?.Any(e => e.Type == MotorControllerEventType.Timeout) == true
                            ? "Yes"
                            : "No";
                        break;
                }

                ++c;
                csvWriter.WriteRecord(record);
                csvWriter.NextRecord();
            }

            return c;
        }

        private IEnumerable<ExerciseSet> GetAllSetsForUser(User user, IStatelessSession session, int currentUser, IProgress<(char, int, int, int)> progress)
        {
            // Visits every ExerciseType value in reverse declaration order, and reports progress
            // once per value.
            var allExercises = Enum.GetValues(typeof(ExerciseType)).Cast<ExerciseType>().Reverse().ToList();

            var currentExercise = 0;
            var numExercises = allExercises.Count;
            foreach (var exercise in allExercises)
            {
                var firstResult = 0;

                // Reads this user's sets of one exercise, newest ID first, in pages of 20.
                var setsOfThisExercise = session
                    .CreateQuery("FROM ExerciseSet s WHERE s.User=:user AND s.Exercise=:exercise ORDER BY ID DESC")
                    .SetParameter("user", user)
                    .SetParameter("exercise", exercise)
                    .SetMaxResults(20)
                    .SetFirstResult(firstResult)
                    .List<ExerciseSet>();
                // Stops at the first empty page. For example, 45 sets are read as 20, 20 and 5,
                // and then one more query returns nothing.
                while (setsOfThisExercise.Any())
                {
                    foreach (var set in setsOfThisExercise)
                    {
                        yield return set;
                    }

                    firstResult += setsOfThisExercise.Count;
                    setsOfThisExercise = session
                        .CreateQuery("FROM ExerciseSet s WHERE s.User=:user AND s.Exercise=:exercise ORDER BY ID DESC")
                        .SetParameter("user", user)
                        .SetParameter("exercise", exercise)
                        .SetMaxResults(20)
                        .SetFirstResult(firstResult)
                        .List<ExerciseSet>();
                }

                currentExercise++;
                // An empty last name is sent as a space, since there is no first letter to report.
                char firstLetter = !string.IsNullOrEmpty(user.LastName) ? user.LastName[0] : ' ';
                // Reports (letter, 1-based user number, exercises done so far, total exercise
                // types).
                progress.Report((firstLetter, currentUser, currentExercise, numExercises));
            }
        }

        private void UpdateRecordBasedOnMovementMode(ExerciseSetRecord record, ExerciseSet set)
        {
            // The rep scheme string picks which position and speed columns are filled.
            record.MovementMode = set.LongRepScheme;

            switch (set.LongRepScheme)
            {
                case "Manual":
                    record.DisplayedSpeed = set.DisplayedSpeed;
                    break;

                case "Automatic":
                    // Automatic sets store positions and speeds in their sequence data.
                    var seqData = set.ReadSequenceData();
                    record.StartPosition = seqData.StartPosition;
                    record.EndPosition = seqData.EndPosition;
                    // The travel times and pauses are computed only when both positions exist.
                    if (seqData.StartPosition != null && seqData.EndPosition != null)
                    {
                        // Travel distance, ignoring direction: start 12.5 and end 4 give 8.5.
                        var pos = Math.Abs(seqData.StartPosition.Value - seqData.EndPosition.Value);
                        // The same distance, accelerations and starting speed are used for each
                        // direction; only the target speed changes. The second tuple item is the
                        // time.
                        record.StartToEndTime = SpeedCalculations.CalculateTimeForSpeed(pos, seqData.AccelerationTime, seqData.DecelerationTime,
                            seqData.StartingSpeed.InchesPerSecond, seqData.StartToEndSpeed.InchesPerSecond).Item2;
                        record.EndToStartTime = SpeedCalculations.CalculateTimeForSpeed(pos, seqData.AccelerationTime, seqData.DecelerationTime,
                            seqData.StartingSpeed.InchesPerSecond, seqData.EndToStartSpeed.InchesPerSecond).Item2;
                        record.PauseAfterEndPosition = seqData.PauseAfterEndPosition;
                        record.PauseAfterStartPosition = seqData.PauseAfterStartPosition;
                    }
                    break;

                case "Static":
                    // Static sets hold a single position, so only Start Position is filled.
                    var staticData = set.ReadStaticData();
                    record.StartPosition = staticData.StartPosition;
                    break;
            }
        }
    }
}
