/*
 * GET request for a user's exercise-set statistics. userId is a required path parameter, while
 * exercise, machineType, from and to are optional query parameters. UserDataService fills them
 * from an optional ExerciseConfiguration and optional dates.
 */
using System.Linq;

using Galroza.Data.Domain;
using Galroza.Model;

using Google.Apis.Util;

namespace Galroza.Services.DataSync.Services.UserData
{
	public class GetUserExerciseSetsStatsRequest : BaseDataSyncRequest<UserExerciseSetsStats>
	{
		public GetUserExerciseSetsStatsRequest(BaseDataSyncService service) : base(service)
		{
			InitParameters();
		}

		[RequestParameter("userId", RequestParameterType.Path)]
		public string UserId { get; set; }

		/// <summary>
		/// Exercise and MachineType carry integer values cast from the configuration's enums; null
		/// when no configuration is given.
		/// </summary>
		[RequestParameter("exercise", RequestParameterType.Query)]
		public int? Exercise { get; set; }

		[RequestParameter("machineType", RequestParameterType.Query)]
		public int? MachineType { get; set; }

		/// <summary>
		/// From and To are date strings in yyyy-MM-dd form, formatted by UserDataService.
		/// </summary>
		[RequestParameter("from", RequestParameterType.Query)]
		public string From { get; set; }

		[RequestParameter("to", RequestParameterType.Query)]
		public string To { get; set; }

		protected sealed override void InitParameters()
		{
			base.InitParameters();
			RequestParameters.Add("userId", new Google.Apis.Discovery.Parameter() { IsRequired = true, Name = "userId", ParameterType = "path" });
			RequestParameters.Add("exercise", new Google.Apis.Discovery.Parameter() { IsRequired = false, Name = "exercise", ParameterType = "query" });
			RequestParameters.Add("machineType", new Google.Apis.Discovery.Parameter() { IsRequired = false, Name = "machineType", ParameterType = "query" });
			RequestParameters.Add("from", new Google.Apis.Discovery.Parameter() { IsRequired = false, Name = "from", ParameterType = "query" });
			RequestParameters.Add("to", new Google.Apis.Discovery.Parameter() { IsRequired = false, Name = "to", ParameterType = "query" });
		}

		public override string RestPath => "api/users/{userId}/exercise_sets/stats";
		public override string HttpMethod => "GET";
	}
}
