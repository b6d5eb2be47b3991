using Galroza.Data;

namespace Galroza.Services.DataSync.Queue
{
    /// <summary>
    /// A message processor that works on the database: the queue opens a session for it and hands it the session's DAO
    /// factory before each message.
    /// </summary>
    public interface IWrapInSession
    {
        /// <summary>
        /// Called before each ProcessMessage; the factory belongs to the session opened for that
        /// one message.
        /// </summary>
        void SetDaoFactory(IDaoFactory factory);
    }
}
