/*
 * Fields read from the updateVersion reply.
 */
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Services.Machine
{
	public class UpdateVersionResponse
	{
		[JsonProperty("status")]
		public string Status { get; set; }
		
		[JsonProperty("updateChannel")]
		public string UpdateChannel { get; set; }
		
		[JsonProperty("notify")]
		public bool Notify { get; set; }
	}
}
