using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Data;
using Galroza.Infrastructure.Events;
using Galroza.Model;
using Galroza.Services.DataSync.Status;
using Galroza.Services.OperationsNotification;
using Galroza.Services.OperationsNotification.Interfaces;
using Galroza.Services.OperationsNotification.Logging.Events;
using Galroza.Services.OperationsNotification.Slack;
using Galroza.Services.OperationsNotification.Slack.Commands;
using Newtonsoft.Json;
using Prism.Events;
using SlackAPI;
using Unity;
using Xunit;

namespace Galroza.Tests.Cloud
{
    [Collection("Paths")]
    public class OpsNotificationTests
    {
        /// <summary>
        /// Shared location data. KnownLocations returns it and the message builder is handed it; Id
        /// 1 matches _options.LocationId. The tel: link expected later uses only the phone's
        /// digits.
        /// </summary>
        private static readonly LocationData IronWorks = new LocationData
        {
            Id = 1, Name = "Iron Works", City = "Springfield", State = "IL", Phone = "(555) 010-2000"
        };

        /// <summary>
        /// Options read by both the initializer and SlackState; the status header is expected to
        /// show UpdateChannel.
        /// </summary>
        private readonly MachineOptions _options = new MachineOptions
        {
            MachineGuid = "machine-7", LocationId = 1, MachineType = MachineType.Omni, HardwareRevision = HardwareRevision.Scx11,
            UpdateChannel = "stable", NotifyOps = true
        };

        /// <summary>
        /// Ignores locationId and returns IronWorks through an already-completed ValueTask.
        /// </summary>
        private class KnownLocations : IRetrieveLocationData
        {
            public ValueTask<LocationData> RetrieveLocationDataForId(int locationId) => new ValueTask<LocationData>(IronWorks);
        }

        [Fact]
        public async Task AComponentsProblemIsPostedToSlackAndTheMessageUpdatedWhenItIsResolved()
        {
            using var server = StandInServer.StandInServer.Start();
            // The posted message is later checked to carry this channel's Id.
            var channel = server.Slack.AddChannel("customer_service_notifications", isPrivate: true);
            var program = Path.Combine(Path.GetTempPath(), "galroza-ops-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(program);
            File.WriteAllText(Path.Combine(program, "slack.json"), JsonConvert.SerializeObject(new { token = server.Slack.Token, url = server.SlackApiUrl }));
            using var paths = CloudMachine.UsePaths(program, program);
            var container = new UnityContainer();
            container.RegisterInstance<IRetrieveLocationData>(new KnownLocations());
            var events = new EventAggregator();
            // Prism only delivers a published event to handlers that are already subscribed, so
            // subscribing must come before Publish.
            new OpsNotificationInitializer(events, _options, container).SubscribeToInitOpsNotification();

            events.GetEvent<InitOpsNotification>().Publish();
            try
            {
                await PostAndResolveAProblem(server, channel);
            }
            finally
            {
                // OpsLogging is static, so resetting its logger on every exit keeps later tests
                // from posting through this test's setup.
                OpsLogging.UseLogger(null);
            }
        }

        private static async Task PostAndResolveAProblem(StandInServer.StandInServer server, StandInServer.SlackWorkspace.Channel channel)
        {
            var key = new TopLevelCategoryKey("Touch Screen");
            // The component is registered before its first status is logged under the category
            // key.
            OpsLogging.RegisterComponent("touch-events");
            OpsLogging.LogStatus("touch-events", key, StatusDetails.Failed(new TimeoutException("No TouchUp within 3 seconds")));

            // Posting happens in the background, so the test polls until a message arrives.
            await CloudMachine.Eventually(() => server.Slack.MessagesSoFar().Any(), 40);
            var message = server.Slack.MessagesSoFar().Single();
            Assert.Equal(channel.Id, message.Channel);
            Assert.Equal("Ops Notification", message.Username);
            Assert.Contains(":x: 1 open issue", message.Text);
            Assert.Contains("No TouchUp within 3 seconds", message.Blocks.ToJsonString());

            OpsLogging.LogStatus("touch-events", key, StatusDetails.Successful("Touch Screen Accepting and Handling Touches"));

            // Resolving the problem edits the existing message; Updates counts the edits, and
            // Single below shows no second message was posted.
            await CloudMachine.Eventually(() => message.Updates > 0, 40);
            Assert.Contains("All good in the hood", message.Text);
            Assert.Single(server.Slack.MessagesSoFar());
        }

        [Fact]
        public void TheStatusMessageShowsTheLocationTheMachineAndEachCategorysProblems()
        {
            var state = new SlackState(_options);
            var key = new SyncCategoryKey(SyncDirection.Upload, SyncItemType.Sets, "user-1");
            state.RegisterCategory("cloud-sync");
            // Importing an empty dictionary starts the registered category with no restored
            // problems before the first update arrives.
            state.ImportRestoredCategoryStatus("cloud-sync", new System.Collections.Generic.Dictionary<ICategoryKey, SlackCategoryStatus>());
            state.UpdateCategoryStatus(new NotifyCategoryStatus("cloud-sync", new ProblemBegan(key, StatusDetails.Failed(new Exception("Cloud unreachable")))));

            // The cast expects every block to be a section block. Block 0 holds the location link,
            // phone, open-issue count and option fields, and block 1 holds the category's
            // problems.
            var blocks = SlackMessageBuilder.BuildStatusMessageBlocks(state, IronWorks).Cast<SectionBlock>().ToArray();

            Assert.Equal(1, state.CountProblems());
            Assert.Contains("<https://portal.example/location/1-iron-works/admin|*Iron Works* in Springfield, IL>", blocks[0].text.text);
            Assert.Contains("Phone: <tel:5550102000|(555) 010-2000>", blocks[0].text.text);
            Assert.Contains(":x: 1 open issue", blocks[0].text.text);
            Assert.Contains(blocks[0].fields, field => field.text == "*Update Channel*: stable");
            // StartsWith and EndsWith together leave the text inside the parentheses unchecked.
            Assert.StartsWith("*cloud-sync*: :x: 1 open issue\n\n:x: *Uploading Exercise Sets for a user*: (", blocks[1].text.text);
            Assert.EndsWith(") Cloud unreachable", blocks[1].text.text);

            // A ProblemResolved with the same key clears the open problem, so the count drops to
            // zero.
            state.UpdateCategoryStatus(new NotifyCategoryStatus("cloud-sync", new ProblemResolved(key, StatusDetails.Successful("Finished"))));

            Assert.Equal(0, state.CountProblems());
            Assert.Contains(":heavy_check_mark: All good in the hood", SlackMessageBuilder.BuildStatusMessageText(state, IronWorks));
        }

        [Fact]
        public void AUsersSyncStatusIsNamedEvenWhenOneOfTheirNamesIsEmpty()
        {
            var user = new Galroza.Data.Domain.User { FirstName = "", LastName = "Smith", CloudId = "u-1" };

            var key = new SyncCategoryKey(SyncDirection.Download, SyncItemType.Sets, user);

            // The empty first name is followed by a space and then the last name's initial, which
            // gives the two spaces in the expected name.
            Assert.Equal("Downloading Exercise Sets for  S", key.Name);
            // The persistence id is built from direction, item type and CloudId, not from the
            // names.
            Assert.Equal("sync-Download-Sets-u-1", key.PersistenceId);
        }

        [Fact]
        public void TheCircularLogKeepsItsLastEntriesOldestFirst()
        {
            // Capacity 3: adding 1 to 5 keeps only 3, 4 and 5, oldest first. After Clear, the next
            // entry starts a new log holding just 9.
            var log = new CircularLog<int>(3);
            Assert.Empty(log.GetLogs());

            foreach (var entry in Enumerable.Range(1, 5))
            {
                log.Add(entry);
            }

            Assert.Equal(new[] { 3, 4, 5 }, log.GetLogs());
            log.Clear();
            log.Add(9);
            Assert.Equal(new[] { 9 }, log.GetLogs());
        }
    }
}
