/*
 * JSON shape of a range-of-motion record as the cloud service returns it. JsonProperty names give
 * the wire fields, and ExerciseTypeConverter maps the exercise field onto ExerciseType.
 */
using System;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.Converter;
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.RangeOfMotion.CloudService
{
    public class CloudRangeOfMotion
    {
        /// <summary>
        /// This is the owning user's cloud uuid, while the uuid field below is the record's own
        /// cloud id.
        /// </summary>
        [JsonProperty("user")]
        public string UserUuid { get; set; }

        [JsonProperty("uuid")]
        public string CloudId { get; set; }

        [JsonProperty("machineGuid")]
        public string MachineGuid { get; set; }

        [JsonProperty("locationId")]
        public int LocationId { get; set; }

        [JsonProperty("exercise")]
        [JsonConverter(typeof(ExerciseTypeConverter))]
        public ExerciseType ExerciseType { get; set; }

        [JsonProperty("startPosition")]
        public decimal StartPosition { get; set; }

        [JsonProperty("endPosition")]
        public decimal EndPosition { get; set; }

        [JsonProperty("lastLocalUpdate")]
        public DateTime LastLocalUpdate { get; set; }

        [JsonProperty("lastOnlineUpdate")]
        public DateTime LastOnlineUpdate { get; set; }

        [JsonProperty("rangeType")]
        public string RangeType { get; set; }
    }
}
