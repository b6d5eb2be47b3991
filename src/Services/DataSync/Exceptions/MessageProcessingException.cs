/*
 * Exception whose Message appends the Type and Value of the queue message being processed.
 * ProblematicMessage can be set from outside but not read. When it is unset, both labels are
 * printed with empty values.
 */
using System;
using Galroza.Services.DataSync.Queue;

namespace Galroza.Services.DataSync.Exceptions
{
    public class MessageProcessingException : Exception
    {
        public MessageProcessingException(string message, Exception innerException = null) :
            base(message, innerException)
        {}

        public Message ProblematicMessage { private get; set; }
        public override string Message
        {
            get
            {
                return base.Message + "\n\nMessage contents: \n\n" +
                    "Type: " + ProblematicMessage?.Type + "\n" +
                    "Value: " + ProblematicMessage?.Value;
            }
        }
    }
}
