using System;
using System.Text;

namespace Galroza.Services.ForceCell.Jank
{
    /// <summary>
    /// Concrete implementation of the <see cref="IJankLogger"/> interface.
    /// This class tracks a "log" per instance.  Instances of loggers are designed
    /// to have a short life.  The notion is that a logger object is created when the
    /// system is being "jank" and the logger object will live whilst the system
    /// is jank.  It should be possible to mark the logging as interesting or not.
    /// Log level - if a log is marked as interesting, we should probably consider the log to be interesting.
    /// There should also be an "unconditional" logging abilty that will be as useful as it's going to be.
    /// </summary>
    public class InMemoryJankLogger : IJankLogger
    {
        private readonly StringBuilder _log;

        public InMemoryJankLogger()
        {
            // Preallocate 30K because we are going to use about 30K per connection attempt.  If this isn't ever flushed,
            // we'll clear it out when we are on every "fresh connection attempt", since, we expect, the log will help determine
            // what went wrong in the event that we can't connect to the system.
            _log = new StringBuilder(30000);
        }

        /// <summary>
        /// Only the first call appends the marker line; later calls return early until ResetLog
        /// clears the flag, so the marker appears once per log.
        /// </summary>
        public void MarkInteresting()
        {
            if (IsInteresting)
            {
                return;
            }

            IsInteresting = true;
            AddLog("***Log is officially marked as interesting***");
        }

        public bool IsInteresting { get; private set; }

        public void AddLog(string message)
        {
            lock (this)
            {
                // Local time on a 12-hour clock with an AM/PM marker and two-digit hundredths of a
                // second, so lines from the same second can still be ordered.
                var lineToLog =
                    $"[{DateTime.Now:MM/dd/yyyy hh:mm:ss.ff tt}] {message}";
                _log.AppendLine(lineToLog);
            }
        }

        public string Log
        {
            get
            {
                // Taking the same lock as AddLog means the returned text never contains a
                // half-appended line.
                lock (this)
                {
                    return _log.ToString();
                }
            }
        }

        public void ResetLog()
        {
            lock (this)
            {
                // Setting Length to zero empties the builder but keeps its capacity, so the
                // preallocated buffer is reused after a reset.
                _log.Length = 0;
                IsInteresting = false;
            }
        }

        public bool Verbose { get; }
    }
}
