/*
 * Gives the JSON shape of one entry returned by the desynced-users request: uuid and status
 * strings.
 */
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Revocation.CloudService
{
    public class RevokedUserStatus
    {
        [JsonProperty("uuid")] public string Uuid { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
    }
}
