/*
 * Base for processors that report their own failures. Subclasses catch their errors and call
 * NotifyFailedMessageProcessing, which raises OnException through RaiseConditionally using the
 * subclass's NotifyOptions. The event args wrap the original exception in a
 * MessageProcessingException that carries the failing message and the subclass's
 * MessageDescription.
 */
using System;
using Galroza.Services.DataSync.Exceptions;
using Galroza.Util.Extensions;
using Galroza.Util.NotifyException;

namespace Galroza.Services.DataSync.Queue.MessageProcessor
{
    public abstract class NotifyingMessageProcessor : IExceptionHappened, IMessageProcessor
    {
        public event EventHandler<NotifyExceptionEventArgs> OnException;

        protected abstract ConditionallyNotifyOptions NotifyOptions { get; }
        protected abstract string MessageDescription { get; }

        public abstract System.Threading.Tasks.Task<bool> ProcessMessage(Message message);

        protected void NotifyFailedMessageProcessing(Message message, Exception e)
        {
            OnException?.RaiseConditionally(this, NotifyExceptionArgsCreation, NotifyOptions);


            // A local function builds the args, so the helper receives a delegate instead of
            // ready-made args.
            NotifyExceptionEventArgs NotifyExceptionArgsCreation()
            {
                return new NotifyExceptionEventArgs($"Error Occurred when processing {MessageDescription} message",
                                                    new MessageProcessingException($"Couldn't process {MessageDescription}", e) 
                                                    { ProblematicMessage = message });
            }
        }
    }
}
