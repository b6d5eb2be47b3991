/*
 * Defines the editable user CSV row and its header names. The same map is used to write the file
 * and to read it back for import. The headers tell whoever edits the file which columns to leave
 * alone and which are ignored on import.
 */
using CsvHelper.Configuration;

namespace Galroza.Services.DataExport
{
    /// <summary>
    /// Dates are held as preformatted strings so the export can write "Never" or an empty birth
    /// date.
    /// </summary>
    public class UserDataExportRecord
    {
        public int Id { get; set; }
        public string ClientNumber { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Gender { get; set; }
        public string BirthDate { get; set; }
        public string LastWorkout { get; set; }
    }

    public sealed class UserDataExportRecordMap : ClassMap<UserDataExportRecord>
    {
        public UserDataExportRecordMap()
        {
            Map(m => m.Id).Name("DatabaseId - leave alone");
            Map(m => m.ClientNumber).Name("ClientNumber - leave alone");
            Map(m => m.FirstName).Name("FirstName");
            Map(m => m.LastName).Name("LastName");
            Map(m => m.Gender).Name("Gender - M or F");
            Map(m => m.BirthDate).Name("BirthDate - info purposes only");
            Map(m => m.LastWorkout).Name("LastWorkout - info purposes only");
        }
    }
}
