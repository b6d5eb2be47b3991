/*
 * One past-data user as returned by FindMatchedPastDataUsersRequest, read from snake_case JSON
 * keys.
 */
using System;

using Galroza.Data.Domain;

using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Services.Locations
{
	public class PastDataUserResponse
	{
		[JsonProperty("user_id")]
		public int UserId { get; set; }

		[JsonProperty("first_name")]
		public string FirstName { get; set; }
		[JsonProperty("last_name")]
		public string LastName { get; set; }

		[JsonProperty("birth_date")]
		public DateTime BirthDate { get; set; }

		[JsonProperty("gender")]
		public string Gender { get; set; }

		[JsonProperty("client_id")]
		public string ClientId { get; set; }

		[JsonProperty("height")]
		public int Height { get; set; }

		[JsonProperty("create_date")]
		public DateTime CreateDate { get; set; }

		[JsonProperty("online_match_date")]
		public DateTime OnlineMatchDate { get; set; }

		[JsonProperty("online_guid")]
		public string OnlineGuid { get; set; }

		/// <summary>
		/// Two names match when they are equal after trimming and upper-casing with the invariant
		/// culture, so " anna " matches "ANNA". Only first and last names are compared. All four
		/// names must be non-null, because Trim is called on each of them.
		/// </summary>
		public bool MatchesUser(User user)
		{
			return FirstName.Trim().ToUpperInvariant() == user.FirstName.Trim().ToUpperInvariant() &&
					LastName.Trim().ToUpperInvariant() == user.LastName.Trim().ToUpperInvariant();
		}
	}
}
