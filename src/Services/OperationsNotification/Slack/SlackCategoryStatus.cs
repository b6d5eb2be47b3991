/*
 * Slack-side record for one category key. Status, Time and MessageType are always those of the
 * status that opened the entry, while MostRecentStatus can hold a later status for display.
 */
using Galroza.Services.OperationsNotification.Interfaces;

namespace Galroza.Services.OperationsNotification.Slack
{
    public class SlackCategoryStatus : IStatusDetails
    {
        public SlackCategoryStatus(IStatusDetails openingStatus)
        {
            OpeningStatus = openingStatus;
        }

        private IStatusDetails OpeningStatus { get; }

        internal IStatusDetails MostRecentStatus { get; set; }

        public string Status => OpeningStatus.Status;

        public System.DateTime Time => OpeningStatus.Time;

        public MessageType MessageType => OpeningStatus.MessageType;
    }
}
