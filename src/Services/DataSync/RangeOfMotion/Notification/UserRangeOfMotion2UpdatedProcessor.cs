/*
 * Handles "UserRangeOfMotion2Updated" messages by downloading the named user's ranges of motion
 * from the message's timestamp on. The queue sets the DAO factory through IWrapInSession before
 * calling ProcessMessage, and that factory is passed straight to the downloader. The downloader's
 * result becomes the handled flag. Any exception, including malformed JSON, is reported through
 * the base class and returns false, so the queue keeps the message.
 */
using System;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Services.DataSync.Queue;
using Galroza.Services.DataSync.Queue.MessageProcessor;
using Galroza.Util.Extensions;
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.RangeOfMotion.Notification
{
    /// <summary>
    /// Message payload: the user's cloud uuid and the timestamp that the download starts from.
    /// </summary>
    public class UserRangeOfMotion2UpdatedMessage
    {
        [JsonProperty("uuid")]
        public string UserCloudId { get; set; }

        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set;}
    }

    public class UserRangeOfMotion2UpdatedProcessor : NotifyingMessageProcessor, IWrapInSession
    {
        private readonly UserRangeOfMotionDownloader _downloader;
        private IDaoFactory _daoFactory;
        private const string MessageType = "UserRangeOfMotion2Updated";

        protected override string MessageDescription { get; } = "User Range of Motion 2 Updated";
        protected override ConditionallyNotifyOptions NotifyOptions { get; } = new ConditionallyNotifyOptions(5);

        public UserRangeOfMotion2UpdatedProcessor(UserRangeOfMotionDownloader downloader)
        {
            _downloader = downloader;
        }

        public override async Task<bool> ProcessMessage(Message message)
        {
            if (message.Type != MessageType)
            {
                return false;
            }

            try
            {
                return await ProcessRangeOfMotionUpdatedMessage(message);
            }
            catch (Exception e)
            {
                NotifyFailedMessageProcessing(message, e);
                return false;
            }
        }

        private Task<bool> ProcessRangeOfMotionUpdatedMessage(Message message)
        {
            var body = JsonConvert.DeserializeObject<UserRangeOfMotion2UpdatedMessage>(message.Value);

            return _downloader.DownloadRangesOfMotionAfter(_daoFactory, body.UserCloudId, body.Timestamp, true);
        }

        public void SetDaoFactory(IDaoFactory factory)
        {
            _daoFactory = factory;
        }
    }
}
