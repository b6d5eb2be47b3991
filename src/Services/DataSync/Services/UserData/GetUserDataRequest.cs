/*
 * GET request that returns one User, deserialized from the reply, by cloud id. CloudId fills the
 * required {userId} path segment.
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
	public class GetUserDataRequest : BaseDataSyncRequest<User>
	{
		public GetUserDataRequest(BaseDataSyncService service) : base(service)
		{
			InitParameters();
		}

		[RequestParameter("userId", RequestParameterType.Path)]
		public string CloudId { get; set; }

		/// <summary>
		/// Sealing this override means any subclass keeps exactly the userId parameter added after
		/// the base set.
		/// </summary>
		protected sealed override void InitParameters()
		{
			base.InitParameters();
			RequestParameters.Add("userId", new Google.Apis.Discovery.Parameter() { IsRequired = true, Name = "userId", ParameterType = "path" });
		}

		public override string RestPath => "api/users/{userId}";
		public override string HttpMethod => "GET";
	}
}
