/*
 * Immutable event data: a subject plus its exception, which RaiseConditionally prints together
 * when console output is on.
 */
using System;

namespace Galroza.Util.NotifyException
{
    public class NotifyExceptionEventArgs : EventArgs
    {
        public NotifyExceptionEventArgs(string subject, Exception exception)
        {
            Subject = subject;
            Exception = exception;
        }

        public string Subject { get; }

        public Exception Exception { get; }
    }
}
