/*
 * Handles UserProfileUpdated queue messages. It looks the user up by cloud id in its own
 * transaction and, for a user this machine has, downloads the profile again with the user's stored
 * token code. Other message types are declined with false, and SetDaoFactory must be called before
 * processing.
 */
using System;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Services.DataSync.Downloader;
using Galroza.Services.DataSync.Queue.MessageContents;
using Galroza.Util.Extensions;
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Queue.MessageProcessor
{
    public class UserProfileUpdatedMessage : IMessageContents
    {
        public string UserId { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>A user's profile changed in the cloud: download it again for a user this machine has.</summary>
    public class UserProfileUpdatedProcessor : NotifyingMessageProcessor, IWrapInSession
    {
        private const string MessageType = "UserProfileUpdated";
        private readonly UserProfileDownloader _downloader;
        private IDaoFactory _daoFactory;

        protected override string MessageDescription { get; } = "User Profile Updated";
        protected override ConditionallyNotifyOptions NotifyOptions { get; } = new ConditionallyNotifyOptions(5);

        public UserProfileUpdatedProcessor(UserProfileDownloader downloader)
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
                var contents = JsonConvert.DeserializeObject<UserProfileUpdatedMessage>(message.Value);
                var userDao = _daoFactory.Get<UserDao>();
                var user = userDao.RunInTransaction(() => userDao.GetByCloudId(contents.UserId));
                if (user == null)
                {
                    // A user unknown on this machine has nothing to refresh, so the message still
                    // counts as handled.
                    return true;
                }

                // The stored token code is passed on as found; this processor does not fetch a
                // missing code.
                return await _downloader.DownloadUserData(_daoFactory, contents.UserId, user.TokenCode);
            }
            catch (Exception e)
            {
                // Any failure, whether in deserializing, the lookup or the download, is reported
                // and the message counts as unhandled.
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
