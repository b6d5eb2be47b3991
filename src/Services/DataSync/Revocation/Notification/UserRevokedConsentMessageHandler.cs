/*
 * Declares the payload of a consent-revocation queue message and the processor that handles it.
 * For messages of type UserRevokedConsent, the processor deserializes the JSON value, asks
 * UserConsentRevoker to revoke consent for the user id, and records queue status for that user.
 * Only a result of FullyDeleted counts as success. Any other status is logged as Failed, reported
 * through the base notification and returned as false.
 */
using System;
using System.Threading.Tasks;
using Galroza.Services.DataSync.Logging;
using Galroza.Services.DataSync.Queue;
using Galroza.Services.DataSync.Queue.MessageProcessor;
using Galroza.Services.DataSync.Status;
using Galroza.Services.OperationsNotification.Interfaces;
using Galroza.Util.Extensions;
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Revocation.Notification
{
    public class UserRevokedConsentMessage : Queue.MessageContents.IMessageContents
    {
        public string UserId { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class UserRevokedConsentProcessor : NotifyingMessageProcessor
    {
        private const string MessageType = "UserRevokedConsent";

        protected override ConditionallyNotifyOptions NotifyOptions { get; } = new ConditionallyNotifyOptions(5);
        protected override string MessageDescription { get; } = "User Revoked Consent";
        private readonly UserConsentRevoker _revoker;

        public UserRevokedConsentProcessor(UserConsentRevoker revoker)
        {
            _revoker = revoker;
        }

        public override async Task<bool> ProcessMessage(Message message)
        {
            switch (message.Type)
            {
                case MessageType:
                    var messageContents = JsonConvert.DeserializeObject<UserRevokedConsentMessage>(message.Value);
                    var phaseKey = new MessageProcessingCategoryKey(MessageType, messageContents.UserId);
                    CloudLogging.Queue.SetStatus(phaseKey, StatusDetails.Processing(0, 1));
                    RevocationStatus success = await ProcessContents(messageContents);
                    if (success != RevocationStatus.FullyDeleted)
                    {
                        // The exception text includes the returned status, so the Failed entry and
                        // the notification show where revocation stopped.
                        var exception = new Exception($"Revocation didn't complete successfully.  Latest status: {success}");
                        CloudLogging.Queue.SetStatus(phaseKey, StatusDetails.Failed(exception));
                        NotifyFailedMessageProcessing(message, exception);
                        return false;
                    }

                    CloudLogging.Queue.SetStatus(phaseKey, StatusDetails.Successful("Finished"));
                    return true;

                default:
                    // Messages of any other type are declined with false and leave no status
                    // entry.
                    return false;
            }
        }

        private Task<RevocationStatus> ProcessContents(UserRevokedConsentMessage messageContents)
        {
            // Returns the revoker's task directly, so any exception it raises surfaces from
            // ProcessMessage without being handled here.
            return _revoker.RevokeConsent(messageContents.UserId);
        }
    }
}
