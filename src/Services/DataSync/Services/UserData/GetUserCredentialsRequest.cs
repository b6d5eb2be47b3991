/*
 * GET request for one user's credentials at a location, returning a string. Its constructor
 * accepts only a UserDataService, so it can be built only from that service, which sets CloudId
 * and LocationId.
 */
using Galroza.Data;
using Galroza.Data.Domain;
using Galroza.Services.OperationsNotification.Interfaces;

using Google;
using Google.Apis.Download;
using Google.Apis.Util;

using Newtonsoft.Json;

namespace Galroza.Services.DataSync.Services.UserData
{
	public sealed class GetUserCredentialsRequest : BaseDataSyncRequest<string>
	{
		public GetUserCredentialsRequest(UserDataService userDataService) : base(userDataService)
		{
			InitParameters();
		}
		protected override void InitParameters()
		{
			base.InitParameters();
			RequestParameters.Add("userId", new Google.Apis.Discovery.Parameter() { IsRequired = true, Name = "userId", ParameterType = "path" });
			RequestParameters.Add("locationId", new Google.Apis.Discovery.Parameter() { IsRequired = true, Name = "locationId", ParameterType = "path" });
		}

		public override string RestPath => "api/users/{userId}/credentials/{locationId}";
		public override string HttpMethod => "GET";

		/// <summary>
		/// CloudId is bound to the "userId" path parameter, so its value fills {userId} in
		/// RestPath.
		/// </summary>
		[RequestParameter("userId", RequestParameterType.Path)]
		public string CloudId { get; set; }

		[RequestParameter("locationId", RequestParameterType.Path)]
		public int LocationId { get; set; }
	}
}
