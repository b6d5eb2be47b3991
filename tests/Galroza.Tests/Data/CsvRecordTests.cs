/*
 * Round-trips export records through CsvHelper using the class maps, checking header names and
 * column formats. The user-record test quotes every field, writes a header and one row, then reads
 * them back. The exercise-set test writes one row under the invariant culture and checks how
 * dates, times and numbers are formatted.
 */
using System;
using System.IO;
using CsvHelper;
using Galroza.Services.DataExport;
using Xunit;

namespace Galroza.Tests.Data
{
    /// <summary>
    /// The CSV maps configured the way DataExportService and UserDataImportExportService configure their writers and readers.
    /// </summary>
    public class CsvRecordTests
    {
        [Fact]
        public void UserRecordsRoundTripThroughTheirHeaderNames()
        {
            var text = new StringWriter();
            var writer = new CsvWriter(text);
            // Every field, header included, is quoted, so the comma and the embedded double quote
            // in the names must survive the round trip.
            writer.Configuration.QuoteAllFields = true;
            writer.Configuration.RegisterClassMap<UserDataExportRecordMap>();
            writer.WriteHeader<UserDataExportRecord>();
            writer.NextRecord();
            writer.WriteRecord(new UserDataExportRecord { Id = 12, ClientNumber = "0042", FirstName = "Ann, Jr.", LastName = "O\"Neil", Gender = "F", BirthDate = "", LastWorkout = "Never" });
            writer.NextRecord();
            writer.Flush();

            // The map renames the Id and ClientNumber columns, and the header shows those names.
            Assert.StartsWith("\"DatabaseId - leave alone\",\"ClientNumber - leave alone\",\"FirstName\"", text.ToString());

            var reader = new CsvReader(new StringReader(text.ToString()));
            reader.Configuration.RegisterClassMap<UserDataExportRecordMap>();
            reader.Configuration.HasHeaderRecord = true;
            // Read followed by ReadHeader consumes the header row, so the next Read lands on the
            // data row.
            reader.Read();
            reader.ReadHeader();
            Assert.True(reader.Read());
            var record = reader.GetRecord<UserDataExportRecord>();
            // BirthDate is written but left out of the comparison.
            Assert.Equal((12, "0042", "Ann, Jr.", "O\"Neil", "F", "Never"),
                (record.Id, record.ClientNumber, record.FirstName, record.LastName, record.Gender, record.LastWorkout));
            // Only one data row was written, so a second Read returns false.
            Assert.False(reader.Read());
        }

        [Fact]
        public void ExerciseSetRecordsUseTheirColumnFormats()
        {
            var text = new StringWriter();
            var writer = new CsvWriter(text);
            writer.Configuration.RegisterClassMap<ExerciseSetRecordMap>();
            // The invariant culture fixes date and number formats whatever the machine's culture
            // is.
            writer.Configuration.CultureInfo = System.Globalization.CultureInfo.InvariantCulture;
            writer.WriteHeader<ExerciseSetRecord>();
            writer.NextRecord();
            writer.WriteRecord(new ExerciseSetRecord
            {
                ClientName = "Ann", Date = new DateTime(2024, 2, 3, 14, 5, 6), ExerciseName = "Row", Intensity = 41.6, Max = 100.5, Output = 12.4,
                ElapsedTime = TimeSpan.FromSeconds(75.25), CountdownTimer = TimeSpan.FromSeconds(90), InroadPercentage = 40
            });
            writer.NextRecord();
            writer.Flush();

            // Splitting on either newline style and dropping empty entries leaves exactly the
            // header and the one data row.
            var lines = text.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            Assert.StartsWith("Client,Client ID,ExerciseDate,Exercise,Protocol,Movement Mode", lines[0]);
            Assert.Contains("Inroad %", lines[0]);
            // ClientId is never set, so its column is empty; the date is written month/day/year
            // with a 12-hour clock.
            Assert.StartsWith("Ann,,02/03/2024 02:05:06 PM,Row,", lines[1]);
            // CountdownTimer of 90 seconds appears as minutes and seconds: 01:30.
            Assert.Contains(",01:30,", lines[1]);
            // ElapsedTime of 75.25 seconds keeps its fraction: 01:15.25.
            Assert.Contains(",01:15.25,", lines[1]);
            // The values 41.6, 100.5 and 12.4 appear as 42, 100.5 and 12, followed by an empty
            // last column.
            Assert.EndsWith(",42,100.5,12,", lines[1]);
        }
    }
}
