/*
 * Defines one CSV row per exercise set and how CsvHelper names and formats its columns.
 * DataExportService fills an ExerciseSetRecord for each set and writes it through
 * ExerciseSetRecordMap. Nullable members are set only for the matching protocol or movement mode,
 * so they come out as empty cells otherwise.
 */
using System;
using CsvHelper.Configuration;

namespace Galroza.Services.DataExport
{
    /// <summary>
    /// The property order does not set the column order; the map does.
    /// </summary>
    public class ExerciseSetRecord
    {
        public string ClientName { get; set; }
        public DateTime Date { get; set; }
        public string ExerciseName { get; set; }
        public double Intensity { get; set; }
        public double Max { get; set; }
        public double Output { get; set; }
        public TimeSpan ElapsedTime { get; set; }
        public string ProtocolName { get; set; }
        public int? NumReps { get; set; }
        public TimeSpan? CountdownTimer { get; set; }
        public int? OutputLimit { get; set; }
        public int? InroadPercentage { get; set; }
        public string Finished { get; set; }
        public string DisplayedSpeed { get; set; }
        public string MovementMode { get; set; }
        public decimal? StartPosition { get; set; }
        public decimal? EndPosition { get; set; }
        public decimal? StartToEndTime { get; set; }
        public decimal? PauseAfterEndPosition { get; set; }
        public decimal? EndToStartTime { get; set; }
        public decimal? PauseAfterStartPosition { get; set; }
        public string Notes { get; set; }
        public string UniqueClientId { get; set; }
    }

    public sealed class ExerciseSetRecordMap : ClassMap<ExerciseSetRecord>
    {
        /// <summary>
        /// The header columns follow the order of these Map calls, so reordering them reorders the
        /// file.
        /// </summary>
        public ExerciseSetRecordMap()
        {
            Map(m => m.ClientName).Name("Client");
            Map(m => m.UniqueClientId).Name("Client ID");
            // Backslashes escape the colons as literal text, and "tt" appends AM or PM to the
            // 12-hour time.
            Map(m => m.Date).Name("ExerciseDate").TypeConverterOption.Format("MM/dd/yyyy hh\\:mm\\:ss tt");
            Map(m => m.ExerciseName).Name("Exercise");
            Map(m => m.ProtocolName).Name("Protocol");
            Map(m => m.MovementMode).Name("Movement Mode");
            Map(m => m.DisplayedSpeed).Name("Motor Speed");
            Map(m => m.StartPosition).Name("Start Position");
            Map(m => m.EndPosition).Name("End Position");
            Map(m => m.StartToEndTime).Name("Start to End Time");
            Map(m => m.PauseAfterEndPosition).Name("Pause After End Position");
            Map(m => m.EndToStartTime).Name("End to Start Speed");
            Map(m => m.PauseAfterStartPosition).Name("Pause After Start Position");
            Map(m => m.NumReps).Name("# of Reps");
            Map(m => m.InroadPercentage).Name("Inroad %");
            // Written as minutes and seconds, for example 90 seconds becomes "01:30".
            Map(m => m.CountdownTimer).Name("Countdown Timer").TypeConverterOption.Format("mm\\:ss");
            Map(m => m.OutputLimit).Name("Output Limit");
            Map(m => m.Finished).Name("Finished");
            Map(m => m.ElapsedTime).Name("Exercise Time").TypeConverterOption.Format("mm\\:ss\\.ff");
            // F0 rounds to a whole number, so 12.6 is written as "13".
            Map(m => m.Intensity).Name("Intensity").TypeConverterOption.Format("F0");
            Map(m => m.Max).Name("Max");
            Map(m => m.Output).Name("Output").TypeConverterOption.Format("F0");
            Map(m => m.Notes).Name("Notes");
        }
    }
}
