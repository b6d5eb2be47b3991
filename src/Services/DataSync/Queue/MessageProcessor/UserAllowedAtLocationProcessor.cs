/*
 * Handles UserAllowedAtLocation queue messages. The JSON body gives a user id and token, which go
 * with the session's DAO factory to the full-user downloader; the downloader's result becomes this
 * processor's result. Messages of other types are declined with false. SetDaoFactory must be
 * called before processing, because the factory is read at download time.
 */
using System;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Services.DataSync.Downloader;
using Galroza.Services.DataSync.Queue.MessageContents;
using Galroza.Util.Extensions;
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Queue.MessageProcessor
{
    public class UserAllowedAtLocationMessage : IMessageContents
    {
        public string UserId { get; set; }
        public string Token { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>A user allowed this location: download the user with their profile, ranges of motion and sets.</summary>
    public class UserAllowedAtLocationProcessor : NotifyingMessageProcessor, IWrapInSession
    {
        private const string MessageType = "UserAllowedAtLocation";
        private readonly FullUserDataDownloader _downloader;
        private IDaoFactory _daoFactory;

        protected override string MessageDescription { get; } = "User Allowed at Location";
        protected override ConditionallyNotifyOptions NotifyOptions { get; } = new ConditionallyNotifyOptions(5);

        public UserAllowedAtLocationProcessor(FullUserDataDownloader downloader)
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
                var contents = JsonConvert.DeserializeObject<UserAllowedAtLocationMessage>(message.Value);
                // A null or malformed body, or a body of JSON null, throws inside the try and is
                // reported like any other failure.
                return await _downloader.DownloadData(_daoFactory, contents.UserId, contents.Token);
            }
            catch (Exception e)
            {
                // A failure is reported and the message counts as unhandled, so the exception does
                // not reach the queue.
                NotifyFailedMessageProcessing(message, e);
                return false;
            }
        }

        public void SetDaoFactory(IDaoFactory factory)
        {
            _daoFactory = factory;
        }
    }
}
