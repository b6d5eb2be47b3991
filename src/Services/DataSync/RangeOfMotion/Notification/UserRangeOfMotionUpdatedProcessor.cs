/*
 * Claims "UserRangeOfMotionUpdated" messages and reports them handled without reading their
 * payload, so the queue deletes them. Other types return false for the next processor.
 * UserRangeOfMotionUpdatedMessage describes that payload's JSON, and its converters turn the
 * machineType and hardwareRevision fields into model values.
 */
using System;
using System.Threading.Tasks;
using Galroza.Services.DataSync.Converter;
using Galroza.Services.DataSync.Queue;
using Galroza.Services.DataSync.Queue.MessageProcessor;
using Galroza.Util.Extensions;
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.RangeOfMotion.Notification
{
    /// <summary>
    /// Maps uuid to the user's cloud id and timestamp to a DateTime, while the two converters
    /// handle the other fields.
    /// </summary>
    public class UserRangeOfMotionUpdatedMessage
    {
        [JsonProperty("uuid")]
        public string UserCloudId { get; set; }

        [JsonProperty("machineType")]
        [JsonConverter(typeof(MachineTypeConverter))]
        public Model.MachineType MachineType { get; set; }

        [JsonProperty("hardwareRevision")]
        [JsonConverter(typeof(HardwareRevisionConverter))]
        public Model.HardwareRevision HardwareRevision { get; set; }

        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set;}
    }

    public class UserRangeOfMotionUpdatedProcessor : NotifyingMessageProcessor
    {
        private const string MessageType = "UserRangeOfMotionUpdated";

        public override Task<bool> ProcessMessage(Message message)
        {
            if (message.Type != MessageType)
            {
                return Task.FromResult(false);
            }

            try
            {
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                NotifyFailedMessageProcessing(message, e);
                return Task.FromResult(false);
            }

        }

        protected override string MessageDescription { get; } = "User Range of Motion Updated";
        protected override ConditionallyNotifyOptions NotifyOptions { get; } = new ConditionallyNotifyOptions(5);
    }
}
