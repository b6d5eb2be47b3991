/*
 * An immutable status report with factory methods that stamp the local time and choose the message
 * type: progress is Processing, success is Complete, failure is Failed, and plain logs and user
 * actions are Running.
 */
using System;

namespace Galroza.Services.OperationsNotification.Interfaces
{
    public class StatusDetails : IStatusDetails
    {
        public StatusDetails(string status, MessageType messageType, DateTime time)
        {
            Status = status;
            MessageType = messageType;
            Time = time;
        }

        public string Status { get; }

        public DateTime Time { get; }

        public MessageType MessageType { get; }

        /// <summary>
        /// With a positive total the text reads as progress, so 3 and 10 give Processing 3 of 10; a
        /// total of zero or less gives Processed 3.
        /// </summary>
        public static StatusDetails Processing(int done, int total) =>
            new StatusDetails(total > 0 ? $"Processing {done} of {total}" : $"Processed {done}", MessageType.Processing, DateTime.Now);

        public static StatusDetails Successful(string message) => new StatusDetails(message, MessageType.Complete, DateTime.Now);

        public static StatusDetails Failed(Exception exception) => new StatusDetails(Describe(exception), MessageType.Failed, DateTime.Now);

        public static StatusDetails Log(string message) => new StatusDetails(message, MessageType.Running, DateTime.Now);

        public static StatusDetails UserPerformedAction(string message) =>
            new StatusDetails("User action: " + message, MessageType.Running, DateTime.Now);

        /// <summary>
        /// Joins the exception's message with each inner message in turn, so outer, middle and
        /// inner give outer / middle / inner.
        /// </summary>
        private static string Describe(Exception exception)
        {
            var text = exception.Message;
            for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
            {
                text += " / " + inner.Message;
            }

            return text;
        }
    }
}
