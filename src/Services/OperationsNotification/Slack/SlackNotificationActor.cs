/*
 * A persistent actor that maintains a single Slack message showing the status of every logging
 * category. Category registrations and status updates are applied to a SlackState. A timer message
 * makes the actor post or edit the message when a problem has opened and the state has changed
 * since the last send. The channel and message timestamp of the first post are persisted as
 * SlackThreadStarted, so after recovery later checkpoints edit that same message. Once a send
 * reports zero problems, SlackThreadFinished clears them, and the next problem starts a new
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Akka.Actor;
using Akka.DependencyInjection;
using Akka.Persistence;
using Galroza.Config;
using Galroza.Data;
using Galroza.Services.OperationsNotification.Interfaces;
using Galroza.Services.OperationsNotification.Slack.Commands;
using Galroza.Services.OperationsNotification.Slack.Events;
using SlackAPI;
using SlackAPI.RpcMessages;

namespace Galroza.Services.OperationsNotification.Slack
{
    public class SlackNotificationActor : ReceivePersistentActor
    {
        private SlackTaskClient SlackClient { get; }
        public IRetrieveLocationData LocationDataRetriever { get; }

        /// <summary>
        /// Together, ChannelToPostTo and MessageId identify the message being edited. A null
        /// MessageId makes the next send post a new message.
        /// </summary>
        private string ChannelToPostTo { get; set; }
        private string MessageId { get; set; }
        /// <summary>
        /// Set when a problem begins or when restored state contains an open problem. Cleared only
        /// after a message with zero problems is sent.
        /// </summary>
        private bool ShouldSendMessage { get; set; }

        private SlackState State { get; }

        /// <summary>
        /// Holds the State.MostRecentUpdate value of the last send, so a checkpoint skips state
        /// that has not changed since.
        /// </summary>
        private DateTime LastStateTimestampSent { get; set; } = DateTime.MinValue;

        public SlackNotificationActor(SlackTaskClient slackClient, IMachineIdentification machineInfo,
            IRetrieveLocationData locationDataRetriever)
        {
            SlackClient = slackClient;
            LocationDataRetriever = locationDataRetriever;
            PersistenceId = "galroza-slack-notifier";

            State = new SlackState(machineInfo);

            // The first checkpoint arrives after 5 seconds and then every 10 seconds; each
            // checkpoint is what drives sending.
            Context.System.Scheduler.ScheduleTellRepeatedly(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), Self,
                new HandleMessageCheckpoint(),
                Self);

            Command<RegisterCategory>(request => State.RegisterCategory(request.CategoryName));
            Command<NotifyCategoryStatus>(HandleCategoryStatusUpdate);
            Command<UseRestoredCategoryStatus>(command =>
            {
                State.ImportRestoredCategoryStatus(command.CategoryName, command.ProblemCategories);

                var restoredProblems =
                    command.ProblemCategories.Any(
                        pair => pair.Value.MessageType == MessageType.OpenProblem);
                // Restored open problems need to be reported again, so they arm sending just as a
                // new ProblemBegan does.
                if (restoredProblems)
                {
                    ShouldSendMessage = true;
                }
            });

            // CommandAsync runs the handler to completion before the actor takes its next message,
            // so checkpoints never overlap with each other or with status updates.
            CommandAsync<HandleMessageCheckpoint>(command => ProcessMessageCheckpoint());

            // During recovery, replayed events rebuild the channel and message id, so later sends
            // edit the existing message instead of posting a new one.
            Recover<SlackThreadStarted>(HandleSlackThreadStarted);
            Recover<SlackThreadFinished>(HandleSlackThreadFinished);
        }

        private void HandleCategoryStatusUpdate(NotifyCategoryStatus request)
        {
            switch (request.StatusEvent)
            {
                case Logging.Events.ProblemBegan _:
                    State.UpdateCategoryStatus(request);
                    ShouldSendMessage = true;
                    break;
                // A resolution updates the state but does not arm sending by itself. It is
                // reported only while an earlier problem has left the flag set. Other event types
                // are ignored.
                case Logging.Events.ProblemResolved _:
                    State.UpdateCategoryStatus(request);
                    break;
            }
        }

        private void HandleSlackThreadStarted(SlackThreadStarted startedEvent)
        {
            // When the stored channel starts with "U", neither value is kept, so each send
            // resolves the channel again and posts a new message rather than editing.
            if (!startedEvent.Channel.StartsWith("U"))
            {
                ChannelToPostTo = startedEvent.Channel;
                MessageId = startedEvent.ThreadId;
            }
        }

        private async Task ProcessMessageCheckpoint()
        {
            if (!ShouldSendMessage || !State.AllCategoriesInitialized() ||
                State.MostRecentUpdate <= LastStateTimestampSent ) return;
            {
                // The count is taken before the awaits below, and that count decides whether the
                // current message is finished.
                var totalProblems = State.CountProblems();

                var locationData = await LocationDataRetriever.RetrieveLocationDataForId(State.MachineInfo.LocationId);

                var blocks = SlackMessageBuilder.BuildStatusMessageBlocks(State, locationData);
                var pretext = SlackMessageBuilder.BuildStatusMessageText(State, locationData);

                // The timestamp is recorded before sending. If the send throws, this same state is
                // not resent; only a newer update causes another attempt.
                LastStateTimestampSent = State.MostRecentUpdate;
                await SendMessage(blocks, pretext);

                if (totalProblems == 0)
                {
                    ShouldSendMessage = false;

                    //End thread
                    Persist(new SlackThreadFinished(), HandleSlackThreadFinished);
                }
            }
        }

        private void HandleSlackThreadFinished(SlackThreadFinished obj)
        {
            ChannelToPostTo = null;
            MessageId = null;
        }

        private async Task SendMessage(IBlock[] blocks, string textBit)
        {
            var postTo = await EnsureChannelToPostTo();
            // When no candidate channel or user is found, nothing is sent.
            if (postTo == null)
            {
                return;
            }

            if (MessageId == null)
            {
                var response = await SlackClient.PostMessageAsync(postTo, textBit, "Ops Notification", blocks: blocks);
                response.AssertOk();

                // The response timestamp is persisted as the message id. Later sends to this
                // channel edit that message.
                Persist(new SlackThreadStarted(postTo, response.Ts), HandleSlackThreadStarted);
            }
            else
            {
                var response = await SlackClient.UpdateAsync(MessageId, postTo, textBit, "Ops Notification", blocks: blocks);
                response.AssertOk();
            }
        }

        private enum ChannelType
        {
            PublicChannel,
            PrivateChannel,
            DirectMessage
        }

        /// <summary>
        /// Candidates are tried in order, and the first one that resolves to a non-empty id is
        /// used. The private channel is checked before the public channel of the same name.
        /// </summary>
        private readonly (ChannelType, string)[] _channelOrder = new[]
        {
            (ChannelType.PrivateChannel, "customer_service_notifications"),
            (ChannelType.PublicChannel, "customer_service_notifications"),
            (ChannelType.DirectMessage, "ops_contact_one"),
            (ChannelType.DirectMessage, "ops_contact_two"),
        };

        private async Task<string> EnsureChannelToPostTo()
        {
            if (ChannelToPostTo == null)
            {
                // Only a found channel is cached. A null result leaves the field null, so the
                // lookup runs again on the next send.
                ChannelToPostTo = await GetChannelFromList(_channelOrder, SlackClient);
            }

            return ChannelToPostTo;
        }

        private static async Task<string> GetChannelFromList(IEnumerable<(ChannelType, string)> channelOrder,
            SlackTaskClient slackClient)
        {
            foreach (var (channelType, name) in channelOrder)
            {
                var channel = await GetChannelToPostTo(slackClient, channelType, name);
                if (!string.IsNullOrEmpty(channel))
                {
                    return channel;
                }
            }

            return null;
        }

        private static async Task<string> GetChannelToPostTo(SlackTaskClient client, ChannelType channelType,
            string name)
        {
            switch (channelType)
            {
                case ChannelType.PublicChannel:
                case ChannelType.PrivateChannel:
                    var channels = await client.GetConversationListAsync(true, "public_channel,private_channel");
                    channels.AssertOk();
                    // A public channel must have is_channel set and a private channel must have
                    // is_group set, and in both cases the name must match exactly.
                    var channel = channels.channels.FirstOrDefault(chan =>
                        ((channelType == ChannelType.PublicChannel && chan.is_channel) ||
                         (channelType == ChannelType.PrivateChannel && chan.is_group))
                        && chan.name == name);

                    return channel?.id;
                case ChannelType.DirectMessage:
                    var users = await client.GetUserListAsync();
                    users.AssertOk();
                    // Direct messages are addressed by the matched member's user id.
                    var user = users.members.FirstOrDefault(member => member.name == name);
                    return user?.id;
                default:
                    throw new ArgumentOutOfRangeException(nameof(channelType),
                        "channelType was not an understood value");
            }
        }

        /// <summary>
        /// The persistence id is fixed, so every instance of this actor reads and writes the same
        /// event journal.
        /// </summary>
        public override string PersistenceId { get; }

        internal static Props Props(ActorSystem system)
        {
            // The actor is built through Akka.DependencyInjection, so the Slack client, machine
            // info and location retriever come from the registered services.
            return DependencyResolver.For(system).Props<SlackNotificationActor>();
        }
    }
}
