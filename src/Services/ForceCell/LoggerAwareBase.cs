/*
 * Base for classes that log through an optional logger. Every call becomes a no-op when the logger
 * is null, each line can carry a prefix, and a counter-based overload caps how often one kind of
 * message is written.
 */
using Galroza.Services.ForceCell.Jank;

namespace Galroza.Services.ForceCell
{
    public abstract class LoggerAwareBase
    {
        protected const int MaxLogsPerType = 15;
        protected readonly IJankLogger Logger;
        protected string LogLinePrefix { get; set; }

        protected LoggerAwareBase(IJankLogger logger)
        {
            Logger = logger;
        }

        protected void AddLogLine(string message)
        {
            // With a prefix of P and a message M, the logged line is P followed by a space and M.
            // When no prefix is set, the message is logged unchanged.
            Logger?.AddLog(LogLinePrefix != null ? $"{LogLinePrefix} {message}" : message);
        }

        protected void AddLogLine(string message, ref int numLogged, int maxNumToLog = MaxLogsPerType)
        {
            // The caller owns the counter and passes it by reference. With the default cap of 15,
            // a counter at 14 logs and becomes 15, and after that every call is skipped unless the
            // logger is verbose. A null logger counts as not verbose.
            if (numLogged >= maxNumToLog && !(Logger?.Verbose ?? false)) return;
            AddLogLine(message);
            // The counter increments only when a line was actually logged.
            numLogged++;
        }

        protected void MarkLogInteresting()
        {
            Logger?.MarkInteresting();
        }
    }
}
