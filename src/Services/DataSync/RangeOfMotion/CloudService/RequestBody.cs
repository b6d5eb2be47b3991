/*
 * JSON body sent when uploading a range of motion. It matches CloudRangeOfMotion minus the user
 * and uuid fields, and carries the exercise as a plain string slug instead of using a converter.
 */
using System;
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.RangeOfMotion.CloudService
{
    public class RequestBody
    {
        [JsonProperty("lastLocalUpdate")]
        public DateTime LastLocalUpdate { get; set; }

        [JsonProperty("lastOnlineUpdate")]
        public DateTime LastOnlineUpdate { get; set; }

        [JsonProperty("startPosition")]
        public decimal StartPosition { get; set; }

        [JsonProperty("endPosition")]
        public decimal EndPosition { get; set; }

        [JsonProperty("machineGuid")]
        public string MachineGuid { get; set; }

        [JsonProperty("locationId")]
        public int LocationId { get; set; }

        [JsonProperty("exercise")]
        public string ExerciseType { get; set; }

        [JsonProperty("rangeType")]
        public string RangeType { get; set; }
    }
}
