/*
 * Records timestamped diagnostic lines both in an in-memory buffer, readable through Log, and in
 * diagnostics.log under Paths.WritablePath, opened for appending. A lock on the instance keeps the
 * two copies in the same order across threads. ResetLog clears only the buffer and the interesting
 * flag, and the file keeps growing.
 */
using System;
using System.IO;
using System.Text;
using Galroza.Services.FilePaths;

namespace Galroza.Services.ForceCell.Jank
{
    public class LogFileJankLogger : IJankLogger, IDisposable
    {
        private readonly FileStream _logFile;
        private readonly StringBuilder _log;
        private readonly StreamWriter _logWriter;

        public bool Verbose { get; } = true;

        public LogFileJankLogger()
        {
            // 30000 is only the starting capacity; the buffer grows past it.
            _log = new StringBuilder(30000);
            _logFile = new FileStream(Path.Combine(Paths.WritablePath, "diagnostics.log"), FileMode.Append);
            _logWriter = new StreamWriter(_logFile);
        }

        /// <summary>
        /// The marker line is written once, until ResetLog clears the flag.
        /// </summary>
        public void MarkInteresting()
        {
            if (IsInteresting == false)
            {
                IsInteresting = true;
                AddLog("***Log is officially marked as interesting***");
            }
        }

        public bool IsInteresting { get; private set; }
        public string Log
        {
            get
            {
                lock (this)
                    return _log.ToString();
            }
        }

        public void AddLog(string message)
        {
            lock (this)
            {
                // The timestamp is month/day/year on a 12-hour clock, with hundredths of a second
                // and AM/PM.
                var outputText = $"[{DateTime.Now:MM/dd/yyyy hh:mm:ss.ff tt}] {message}";
                _log.AppendLine(outputText);
                _logWriter.WriteLine(outputText);
            }
        }

        public void ResetLog()
        {
            lock (this)
            {
                _log.Length = 0;
                IsInteresting = false;
            }
        }

        public void Dispose()
        {
            // The writer is disposed before the stream it writes to.
            _logWriter?.Dispose();
            _logFile?.Dispose();
        }
    }
}
