/*
 * Formats an exception and its whole InnerException chain into one string, giving each level's
 * type, message and stack trace.
 */
using System;
using System.Text;

namespace Galroza.Util.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        ///     The exception and each inner exception, outermost first: type, message and stack trace.
        /// </summary>
        public static string NiceLog(this Exception exception)
        {
            if (exception == null)
            {
                // A null exception gives an empty string instead of throwing.
                return "";
            }

            var log = new StringBuilder();
            var depth = 0;
            // For A wrapping B wrapping C, A has no header, B gets "Inner exception 1" and C gets
            // "Inner exception 2".
            for (var current = exception; current != null; current = current.InnerException, depth++)
            {
                if (depth > 0)
                {
                    log.AppendLine().AppendLine($"--- Inner exception {depth} ---");
                }

                log.AppendLine($"{current.GetType().FullName}: {current.Message}");
                // An exception that was never thrown has no stack trace, so only its type and
                // message line is written.
                if (!string.IsNullOrEmpty(current.StackTrace))
                {
                    log.AppendLine(current.StackTrace);
                }
            }

            return log.ToString();
        }
    }
}
