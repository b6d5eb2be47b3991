/*
 * Contract for a message queue that can be started, stopped and given processors.
 */
using Galroza.Services.DataSync.Queue.MessageProcessor;

namespace Galroza.Services.DataSync.Queue
{
    public interface IMessageQueue
    {
        void Start();

        void Stop();

        void AddProcessor(IMessageProcessor processor);
    }
}
