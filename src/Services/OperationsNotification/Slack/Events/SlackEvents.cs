/*
 * Events marking that a Slack thread began, with the channel and thread id it lives under, and
 * that it ended.
 */
namespace Galroza.Services.OperationsNotification.Slack.Events
{
    public class SlackThreadStarted
    {
        public SlackThreadStarted(string channel, string threadId)
        {
            Channel = channel;
            ThreadId = threadId;
        }

        public string Channel { get; }

        public string ThreadId { get; }
    }

    public class SlackThreadFinished
    {
    }
}
