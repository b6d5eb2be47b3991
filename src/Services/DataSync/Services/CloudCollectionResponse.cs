/*
 * Maps a paged JSON collection reply (count, total, links, items) and lets callers enumerate the
 * items directly.
 */
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;

namespace Galroza.Services.DataSync.Services
{
    [JsonObject]
    public class CloudCollectionResponse<TItem> : IEnumerable<TItem>
    {
        [JsonProperty("count")]
        public int Count { get; set; }
        [JsonProperty("total")]
        public int Total { get; set; }
        [JsonProperty("_links")]
        public Dictionary<string, string> Links { get; set; }
        [JsonProperty("items")]
        public List<TItem> Items { get; set; }

        /// <summary>
        /// Enumeration passes straight to Items, so Items must have been filled by deserialization
        /// before anyone iterates.
        /// </summary>
        public IEnumerator<TItem> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }
}
