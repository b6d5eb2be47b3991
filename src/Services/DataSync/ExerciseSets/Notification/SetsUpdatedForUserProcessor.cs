/*
 * Handles SetsUpdatedForUser queue messages by deserializing the JSON value and asking the user
 * sets downloader to fetch that user's sets if the message timestamp is after the user's last
 * download. Each message's status is tracked under a key built from the message type and user id:
 * processing first, then successful or failed. SetDaoFactory must be called before ProcessMessage,
 * because ProcessContents reads the factory. The downloader is told not to open its own
 * transaction, because ProcessContents already wraps the call in one.
 */
using System;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Services.DataSync.Logging;
using Galroza.Services.DataSync.Queue;
using Galroza.Services.DataSync.Queue.MessageProcessor;
using Galroza.Services.DataSync.Status;
using Galroza.Services.OperationsNotification.Interfaces;
using Galroza.Util.Extensions;
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.ExerciseSets.Notification
{
    public class SetsUpdatedForUserProcessor : NotifyingMessageProcessor, IWrapInSession
    {
        private IDaoFactory _daoFactory;
        private const string MessageType = "SetsUpdatedForUser";

        protected override string MessageDescription { get; } = "New Exercise Sets to Download";
        protected override ConditionallyNotifyOptions NotifyOptions { get; } = new ConditionallyNotifyOptions(5);
        private UserSetsDownloader SetsDownloader { get; }

        public SetsUpdatedForUserProcessor(UserSetsDownloader setsDownloader)
        {
            SetsDownloader = setsDownloader;
        }

        public override async Task<bool> ProcessMessage(Message message)
        {
            switch (message.Type)
            {
                case MessageType:
                    var contents = JsonConvert.DeserializeObject<SetsUpdatedForUserMessage>(message.Value);
                    var categoryKey = new MessageProcessingCategoryKey(message.Type, contents.UserId);
                    try
                    {
                        CloudLogging.Queue.SetStatus(categoryKey, StatusDetails.Processing(0, 1));
                        return await ProcessContents(contents, categoryKey);
                    }
                    catch (Exception e)
                    {
                        // Exceptions from ProcessContents, such as the downloader's error for a
                        // user missing from the local database, mark the status failed and return
                        // false instead of propagating.
                        CloudLogging.Queue.SetStatus(categoryKey, StatusDetails.Failed(e));
                        NotifyFailedMessageProcessing(message, e);
                        return false;
                    }

                // Message types other than SetsUpdatedForUser are not handled here and return
                // false.
                default:
                    return false;
            }
        }

        private Task<bool> ProcessContents(SetsUpdatedForUserMessage messageContents, MessageProcessingCategoryKey categoryKey)
        {
            var userDao = _daoFactory.Get<UserDao>();
            return userDao.RunInTransactionAsync(async () =>
            {
                var result = await SetsDownloader.DownloadSetsIfNewer(messageContents.UserId, messageContents.Timestamp, _daoFactory, false);
                // True when no download was needed because the timestamp was not newer, or when
                // the download ran and worked; only a needed download that failed counts as a
                // failure.
                var wasConditionMetAndSyncSucceeded = !result.ConditionMet || result.SyncWorked;
                if (wasConditionMetAndSyncSucceeded)
                {
                    CloudLogging.Queue.SetStatus(categoryKey, StatusDetails.Successful("Finished"));
                }
                else
                {
                    CloudLogging.Queue.SetStatus(categoryKey,
                        StatusDetails.Failed(
                            new Exception("Failed processing a SetsUpdatedForUser message.  Download failed.")));
                }
                return wasConditionMetAndSyncSucceeded;
            });
        }

        public void SetDaoFactory(IDaoFactory factory)
        {
            _daoFactory = factory;
        }
    }
}
