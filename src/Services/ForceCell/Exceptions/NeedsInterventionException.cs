/*
 * Exception passed to NeedsUserIntervention by the pairing and unpairing states. Besides the
 * message and an optional inner exception, it carries an optional title and a flag, true by
 * default, for offering Try Connecting Again. Both constructors set the same two properties.
 */
using System;

namespace Galroza.Services.ForceCell.Exceptions
{
    public class NeedsInterventionException : Exception
    {
        public string Title { get; }
        public bool ShowTryConnectingAgain { get; }

        public NeedsInterventionException(
            string message,
            string title = null,
            bool showTryConnectingAgain = true
           ) : base(message)
        {
            Title = title;
            ShowTryConnectingAgain = showTryConnectingAgain;
        }

        public NeedsInterventionException(
            string message,
            Exception innerException,
            string title = null,
            bool showTryConnectingAgain = true
        ) : base(message, innerException)
        {
            Title = title;
            ShowTryConnectingAgain = showTryConnectingAgain;
        }
    }
}
