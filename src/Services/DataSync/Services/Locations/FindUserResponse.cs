/*
 * Users returned by FindAllowedUsersRequest, with JSON keys mapped onto local names.
 */
using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Services.Locations
{
	public class FindUserResponse
	{
		[JsonProperty("uuid")]
		public string CloudId { get; set; }

		[JsonProperty("token")]
		public string GalrozaCode { get; set; }

		[JsonProperty("firstName")]
		public string FirstName { get; set; }

		[JsonProperty("lastName")]
		public string LastName { get; set; }
	}
}
