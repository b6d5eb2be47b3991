/*
 * Handles queue messages of type UserDeleted by deserializing the JSON payload and deleting all of
 * that user's local data through UserDataDeleter. The DAO factory arrives through SetDaoFactory,
 * so that call must come before a message is processed. The queue status for the user moves from
 * processing to Finished or Failed, and a failure is also reported through the base notification.
 */
using System;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Services.DataSync.Logging;
using Galroza.Services.DataSync.Queue;
using Galroza.Services.DataSync.Queue.MessageProcessor;
using Galroza.Services.DataSync.Status;
using Galroza.Services.OperationsNotification.Interfaces;
using Galroza.Util.Extensions;
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Revocation.Notification
{
    public class UserDeletedProcessor : NotifyingMessageProcessor, IWrapInSession
    {
        private const string MessageType = "UserDeleted";

        protected override ConditionallyNotifyOptions NotifyOptions { get; } = new ConditionallyNotifyOptions(5);
        protected override string MessageDescription { get; } = "User Deleted";
        private readonly UserDataDeleter _deleter;
        /// <summary>
        /// Set only through SetDaoFactory and passed to every deletion; it stays null until that
        /// call.
        /// </summary>
        private IDaoFactory _daoFactory;

        public UserDeletedProcessor(UserDataDeleter deleter)
        {
            _deleter = deleter;
        }

        public override async Task<bool> ProcessMessage(Message message)
        {
            bool success;
            switch (message.Type)
            {
                // Only this message type is handled; any other type returns false without touching
                // status or notifications.
                case MessageType:
                    var messageContents = JsonConvert.DeserializeObject<UserDeletedMessage>(message.Value);
                    var phaseKey = new MessageProcessingCategoryKey(MessageType, messageContents.UserId);
                    CloudLogging.Queue.SetStatus(phaseKey, StatusDetails.Processing(0, 1));
                    success = await ProcessContents(messageContents);
                    // The deleter reports errors by returning false instead of throwing, so
                    // failure is detected here and turned into a notification and a Failed status.
                    if (!success)
                    {
                        var exception = new Exception("User deletion failed");
                        NotifyFailedMessageProcessing(message, exception);
                        CloudLogging.Queue.SetStatus(phaseKey, StatusDetails.Failed(exception));
                    }
                    else
                    {
                        CloudLogging.Queue.SetStatus(phaseKey, StatusDetails.Successful("Finished"));
                    }

                    return success;

                default:
                    success = false;
                    break;
            }

            return success;
        }

        private Task<bool> ProcessContents(UserDeletedMessage messageContents)
        {
            // Deletion runs synchronously, so its result is wrapped in an already completed task.
            return Task.FromResult(_deleter.DeleteUserData(_daoFactory, messageContents.UserId));
        }

        public void SetDaoFactory(IDaoFactory factory)
        {
            _daoFactory = factory;
        }
    }
}
