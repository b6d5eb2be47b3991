/*
 * Service named "users" that builds the per-user requests bound to this instance and sets their
 * path and query values from the arguments.
 */
using System;
using System.Linq;

using Galroza.Data.Domain;
using Galroza.Model;

using Google.Apis.Requests;
using System.Globalization;

namespace Galroza.Services.DataSync.Services.UserData
{
	public class UserDataService : BaseDataSyncService
	{
		public UserDataService(Initializer initializer) : base(initializer) { }

		public override string Name => "users";
		public GetUserDataRequest GetUserData(string cloudId)
		{
			return new GetUserDataRequest(this)
			{
				CloudId = cloudId
			};
		}

		public GetUserCredentialsRequest GetUserCredentials(string cloudId, int locationId)
		{
			return new GetUserCredentialsRequest(this)
			{
				CloudId = cloudId,
				LocationId = locationId
			};
		}

		/// <summary>
		/// userId defaults to the literal "me". A null exercise leaves both Exercise and
		/// MachineType null, and each date is formatted in the invariant culture as yyyy-MM-dd, so
		/// only the calendar day is sent and a time of 23:59 is dropped.
		/// </summary>
		public GetUserExerciseSetsStatsRequest GetUserExerciseSetsStats(string userId = "me", DateTime? from = null, DateTime? to = null,
			ExerciseConfiguration exercise = null)
		{
			var request = new GetUserExerciseSetsStatsRequest(this)
			{
				UserId = userId,
				Exercise = (int?)exercise?.ExerciseType,
				MachineType = (int?)exercise?.MachineType,
				From = from?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
				To = to?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
			};
			return request;
		}
	}
}
