/*
 * POST request that reports the machine's version, update channel and computer name, and returns
 * an UpdateVersionResponse.
 */
using System;


namespace Galroza.Services.DataSync.Services.Machine
{
	public sealed class UpdateVersionRequest : BaseDataSyncRequest<UpdateVersionResponse>
	{
		internal UpdateVersionRequest(BaseDataSyncService service, Version version, string updateChannel, string computerName) : base(service)
		{
			InitParameters();
			MachineId = service.MachineId;
			Version = version;
			UpdateChannel = updateChannel;
			ComputerName = computerName;
		}

		/// <summary>
		/// These setters have private getters, so the values are readable only inside this class,
		/// in GetBody.
		/// </summary>
		public Version Version { private get; set; }
		public string UpdateChannel { private get; set; }
		public string ComputerName { private get; set; }

		protected override object GetBody()
		{
			return new {MachineId, Version = Version.ToString(), UpdateChannel, ComputerName};
		}

		public override string RestPath => "api/machine/v2.1/{machineId}/updateVersion";
		public override string HttpMethod => "POST";
	}
}
