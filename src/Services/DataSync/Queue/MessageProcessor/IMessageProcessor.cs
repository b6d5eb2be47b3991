using System.Threading.Tasks;

namespace Galroza.Services.DataSync.Queue.MessageProcessor
{
    /// <summary>
    /// A false result passes the message to the next processor; if none returns true it is not
    /// deleted from the queue.
    /// </summary>
    public interface IMessageProcessor
    {
        /// <returns>True when this processor handled the message.</returns>
        Task<bool> ProcessMessage(Message message);
    }
}
