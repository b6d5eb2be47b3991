/*
 * Holds the deserialized "item" field of a single-object cloud reply.
 */
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Services
{
    public class SingleItemCloudResponse<TItem>
    {
        [JsonProperty("item")]
        public TItem Item { get; set; }
    }
}
